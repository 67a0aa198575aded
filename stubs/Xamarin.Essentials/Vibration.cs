// Stands in for Xamarin.Essentials.Vibration: prints what the phone would do.
using System;

namespace Xamarin.Essentials
{
    public static class Vibration
    {
        public static void Vibrate()
        {
            Console.WriteLine("Vibration: the phone vibrates for 500 ms");
        }
    }
}

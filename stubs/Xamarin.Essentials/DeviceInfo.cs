// Stands in for Xamarin.Essentials.DeviceInfo: what the app writes about the phone into its log
// file. There is no phone; the values say so.
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The model, manufacturer, platform, idiom and type are fixed here, while Name and
    /// VersionString come from this machine rather than from a phone.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model
        {
            get { return "stand-in"; }
        }

        public static string Manufacturer
        {
            get { return "none"; }
        }

        public static string Name
        {
            get { return Environment.MachineName; }
        }

        public static string VersionString
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static DevicePlatform Platform
        {
            get { return DevicePlatform.Android; }
        }

        public static DeviceIdiom Idiom
        {
            get { return DeviceIdiom.Phone; }
        }

        public static DeviceType DeviceType
        {
            get { return DeviceType.Virtual; }
        }
    }

    public readonly struct DevicePlatform
    {
        private readonly string mName;

        private DevicePlatform(string aName)
        {
            mName = aName;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString()
        {
            return mName;
        }
    }

    public readonly struct DeviceIdiom
    {
        private readonly string mName;

        private DeviceIdiom(string aName)
        {
            mName = aName;
        }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString()
        {
            return mName;
        }
    }

    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }
}

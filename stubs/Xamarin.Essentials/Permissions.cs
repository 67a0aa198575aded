// Stands in for Xamarin.Essentials.Permissions: the phone's permission dialogs. The user always
// allows; a request prints the permission that was asked.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        /// <summary>
        /// No dialog is shown and every request is granted, while Xamarin.Essentials asks the user,
        /// who may deny.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            Console.WriteLine("Permissions: the phone asks for {0}: granted", typeof(TPermission).Name);
            return Task.FromResult(PermissionStatus.Granted);
        }

        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public class Speech : BasePermission
        {
        }
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }
}

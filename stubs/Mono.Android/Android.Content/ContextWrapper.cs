// Stands in for Android.Content.ContextWrapper (Mono.Android). StartService and StopService
// create, start and destroy the Service in this process, as Android does in the app's process:
// one instance per service class, OnCreate once, OnStartCommand on each start, OnDestroy on stop.
using System;
using System.Collections.Generic;

using Android.App;

namespace Android.Content
{
    public class ContextWrapper : Context
    {
        private static readonly Dictionary<Type, Service> mRunningServices = new Dictionary<Type, Service>();
        private static int mLastStartId;

        public void StartService(Intent aService)
        {
            Service lService;
            if (!mRunningServices.TryGetValue(aService.ComponentType, out lService))
            {
                lService = (Service)Activator.CreateInstance(aService.ComponentType);
                mRunningServices.Add(aService.ComponentType, lService);
                lService.OnCreate();
            }
            lService.OnStartCommand(aService, 0, ++mLastStartId);
        }

        public bool StopService(Intent aService)
        {
            Service lService;
            if (!mRunningServices.TryGetValue(aService.ComponentType, out lService))
                return false;
            mRunningServices.Remove(aService.ComponentType);
            lService.OnDestroy();
            return true;
        }
    }
}

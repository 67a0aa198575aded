// Stands in for Plugin.Fingerprint's CrossFingerprint (the entry point of the package).
using System;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        /// <summary>
        /// The phone's biometrics: a <see cref="SimulatedFingerprint"/>; the host and tests reach its
        /// hooks with <c>(SimulatedFingerprint)CrossFingerprint.Current</c>.
        /// </summary>
        public static IFingerprint Current { get; } = new SimulatedFingerprint();

        /// <summary>Android activity hand-over; nothing to do here.</summary>
        public static void SetCurrentActivityResolver(Func<object> aResolver)
        {
        }
    }
}

// Stands in for Android.OS.Bundle and Android.OS.IBinder (Mono.Android).
namespace Android.OS
{
    // The saved state Android hands back on a re-create; the app never reads one.
    public class Bundle
    {
    }

    public interface IBinder
    {
    }
}

// placeholder
namespace AndroidHost
{
    public class SimulatedReaders
    {
        public SimulatedReaders(string aFile) { }
        public void Near(string aName, int aRssi) { }
        public void Away(string aName) { }
    }
}

// Stand-in for the storage driver's enclosure plugin SDK (IAStorEnclosurePlugin), which no
// registry serves: only the types that the plugins use. The driver's enclosure service loads a
// LedEnclosurePlugin subclass, reads its Name and calls Blink for a drive slot's PCI address.
namespace IAStorEnclosurePlugin
{
    /// <summary>
    /// The LED state asked for. SampleEnclosurePlugin indexes its LED masks by this value (0..8).
    /// </summary>
    public enum BlinkState
    {
        SesOk = 0,
        On = 1,
        Off = 2,
        SesFault = 3,
        SesRebuild = 4,
        SesHotSpare = 5,
        SesIdent = 6,
        SesDoNotRemoveOk = 7,
        SesDoNotRemoveFail = 8
    }

    public abstract class LedEnclosurePlugin
    {
        public abstract string Name { get; }

        public abstract bool Blink(BlinkState State, byte Bus, byte Device, byte Function);
    }
}

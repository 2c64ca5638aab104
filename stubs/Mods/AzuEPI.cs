// Stand-in for the AzuEPI mod's equipment slot label, which shows the slot name it is set to.
// Not the mod's code.
using System.Runtime.CompilerServices;
using BepInEx;

namespace AzuEPI
{
    [BepInPlugin("mods.azuepi", "AzuEPI", "1.0.0")]
    public sealed class AzuEPIPlugin : BaseUnityPlugin { }
}

namespace AzuEPI.Core.Text
{
    public sealed class SlotText
    {
        public string text { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(string value) => text = value;
    }
}

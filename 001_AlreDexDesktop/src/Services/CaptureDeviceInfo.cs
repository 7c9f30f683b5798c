/*
 * Holds what the program knows about one capture device and lists it as "[Index] Name".
 * DirectShowIndex starts at -1 and PreferredFourCc starts at "Any" until they are assigned.
 */
using System;

namespace AlreDex.Desktop.Services
{
    public class CaptureDeviceInfo
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public string DevicePath { get; set; } = "";
        public bool IsDeckLinkOrBroadcast { get; set; }
        public bool IsNativeDeckLinkCom { get; set; }
        public long PersistentId { get; set; }
        public int DirectShowIndex { get; set; } = -1;
        public string PreferredFourCc { get; set; } = "Any";
        public override string ToString() => $"[{Index}] {Name}";
    }
}

using System.Runtime.InteropServices;

namespace MCOMObjectLib
{
    /// <summary>
    /// Kind of an event cell. The add-in's comparer puts higher values first at one time, so
    /// global and part events come before the notes of the same time.
    /// </summary>
    public enum __MIDL___MIDL_itf_MCOMObject_0000_0001_0001
    {
        mcell_note = 0,
        mcell_channel = 1,
        mcell_global = 2,
    }

    /// <summary>
    /// Property of a part ("channel") event cell.
    /// </summary>
    public enum __MIDL___MIDL_itf_MCOMObject_0000_0001_0002
    {
        property_instrument,
        property_control,
        property_bend,
    }

    /// <summary>
    /// Property of a global event cell.
    /// </summary>
    public enum __MIDL___MIDL_itf_MCOMObject_0000_0001_0003
    {
        property_program,
        property_tempo,
    }

    /// <summary>
    /// Note cell: pitch in Hz, length in beats, velocity 0..1 and the part number.
    /// </summary>
    public struct mcell_note_t
    {
        public double pitch;
        public double length;
        public double velocity;
        public int channel;
    }

    /// <summary>
    /// Part cell: program, bend or control value, the controller number and the part number.
    /// </summary>
    public struct mcell_channel_t
    {
        public __MIDL___MIDL_itf_MCOMObject_0000_0001_0002 prop;
        public double value;
        public int control;
        public int channel;
    }

    /// <summary>
    /// Global cell: tempo in beats per minute or a program number.
    /// </summary>
    public struct mcell_global_t
    {
        public __MIDL___MIDL_itf_MCOMObject_0000_0001_0003 prop;
        public double value;
    }

    /// <summary>
    /// Only the member that matches mcell_t.tag holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct mcell_info_t
    {
        [FieldOffset(0)] public mcell_note_t note;
        [FieldOffset(0)] public mcell_channel_t channel;
        [FieldOffset(0)] public mcell_global_t @global;
    }

    /// <summary>
    /// One event cell as read from a sheet: its time in beats, its kind and its properties.
    /// </summary>
    public struct mcell_t
    {
        public double time;
        public __MIDL___MIDL_itf_MCOMObject_0000_0001_0001 tag;
        public mcell_info_t info;
    }
}

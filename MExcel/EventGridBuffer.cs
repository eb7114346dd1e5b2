/*
 * Defines the record for one buffered MIDI event, which holds a time, a kind, a channel, a level
 * and a payload whose layout depends on the kind. eventBuffer fills these records and columnSort
 * reorders them.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using MExcelDefinition;

namespace MExcel
{
    public enum gridEventType
    {
        note, programChange, tempoChange, bend, control, rpn, unknown
    };

    public struct gridNote
    {
        public byte key;
        public byte velocity;
        /// <summary>
        /// Ticks from note-on to note-off. It stays 0 for a note never turned off, and
        /// eventBuffer.processEvents skips such notes.
        /// </summary>
        public uint duration;
    };
    public struct gridProgramChange
    {
        public byte program;
    };
    public struct gridTempoChange
    {
        /// <summary>
        /// Beats per minute, computed by eventBuffer.addSetTempo as 60000000 divided by
        /// microseconds per beat, so 500000 gives 120.
        /// </summary>
        public int tempo;
    };
    public struct gridBend
    {
        public byte valueMSB;
        public byte valueLSB;
    };
    public struct gridControl
    {
        public byte control;
        public byte valueMSB;
        public byte valueLSB;
    };
    public struct gridRpn
    {
        public byte idMsb;
        public byte idLsb;
        public byte valueMsb;
        public byte valueLsb;
    }

    /// <summary>
    /// Every payload starts at offset 0, so writing one overwrites the others. Only the member that
    /// matches gridEvent.type holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct gridUnion
    {
        [FieldOffset(0)]
        public gridNote note;

        [FieldOffset(0)]
        public gridProgramChange programChange;

        [FieldOffset(0)]
        public gridTempoChange tempoChange;

        [FieldOffset(0)]
        public gridBend bend;

        [FieldOffset(0)]
        public gridControl control;
        
        [FieldOffset(0)]
        public gridRpn rpn;
    }

    [ComVisible(false)]
    public interface InstrumentValidate
    {
        bool channelCollision(int deviceID, List<int> newChannels);
        bool isNewInstrumentNumber(int iNumber);
        int getDeviceWithVacantChannels();
        int getVacantChannelNo(int deviceID, int prevChannelNo);
        void setDirty();
    }

    /// <summary>
    /// One event read from a MIDI file: its time in ticks, its kind, its channel (0 to 15), the
    /// level processLevels gives it and the data of its kind.
    /// </summary>
    public struct gridEvent
    {
        public uint time;
        public gridEventType type;
        public byte ch0;
        /// <summary>
        /// Counts from 1. uint.MaxValue marks a record that has no level yet while processLevels
        /// runs.
        /// </summary>
        public uint level;
        public gridUnion union;
    }
}

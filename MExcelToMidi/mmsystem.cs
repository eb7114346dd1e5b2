using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MExcelToMidi
{
    /// <summary>
    /// Constants, dll import definitions and structures of the Windows multimedia (winmm) MIDI API.
    /// Device capabilities can be read without opening a device.
    /// </summary>
    [CLSCompliant(false)]
    public partial class mmsystem
    {
        /// <summary>
        /// error return values
        /// </summary>
        public const uint MMSYSERR_BASE = 0;
        public const uint WAVERR_BASE = 32;
        public const uint MIDIERR_BASE = 64;
        public const uint TIMERR_BASE = 96;
        public const uint MCIERR_BASE = 256;
        public const uint MIXERR_BASE = 1024;
        public const uint MMSYSERR_NOERROR = 0;                    // no error
        public const uint MMSYSERR_ERROR = ( MMSYSERR_BASE + 1);   // unspecified error
        public const uint MMSYSERR_BADDEVICEID    = ( MMSYSERR_BASE + 2); // device ID out of range
        public const uint MMSYSERR_NOTENABLED     = ( MMSYSERR_BASE + 3); // driver failed enable
        public const uint MMSYSERR_ALLOCATED      = ( MMSYSERR_BASE + 4); // device already allocated
        public const uint MMSYSERR_INVALHANDLE    = ( MMSYSERR_BASE + 5); // device handle is invalid
        public const uint MMSYSERR_NODRIVER       = ( MMSYSERR_BASE + 6); // no device driver present
        public const uint MMSYSERR_NOMEM          = ( MMSYSERR_BASE + 7); // memory allocation error
        public const uint MMSYSERR_NOTSUPPORTED   = ( MMSYSERR_BASE + 8); // function isn't supported
        public const uint MMSYSERR_BADERRNUM      = ( MMSYSERR_BASE + 9); // error value out of range
        public const uint MMSYSERR_INVALFLAG      = ( MMSYSERR_BASE + 10); // invalid flag passed
        public const uint MMSYSERR_INVALPARAM     = ( MMSYSERR_BASE + 11); // invalid parameter passed
        public const uint MMSYSERR_HANDLEBUSY     = ( MMSYSERR_BASE + 12); // handle being used simultaneously on another thread (eg callback)
        public const uint MMSYSERR_INVALIDALIAS   = ( MMSYSERR_BASE + 13); // specified alias not found
        public const uint MMSYSERR_BADDB          = ( MMSYSERR_BASE + 14); // bad registry database
        public const uint MMSYSERR_KEYNOTFOUND    = ( MMSYSERR_BASE + 15); // registry key not found
        public const uint MMSYSERR_READERROR      = ( MMSYSERR_BASE + 16); // registry read error
        public const uint MMSYSERR_WRITEERROR     = ( MMSYSERR_BASE + 17); // registry write error
        public const uint MMSYSERR_DELETEERROR    = ( MMSYSERR_BASE + 18); // registry delete error
        public const uint MMSYSERR_VALNOTFOUND    = ( MMSYSERR_BASE + 19); // registry value not found
        public const uint MMSYSERR_NODRIVERCB     = ( MMSYSERR_BASE + 20); // driver does not call DriverCallback
        /// <summary>
        /// Same value as MMSYSERR_NODRIVERCB; it marks the top of the range and is not a separate
        /// code.
        /// </summary>
        public const uint MMSYSERR_LASTERROR      = ( MMSYSERR_BASE + 20); // last error in range
        
        public const uint MIDIERR_UNPREPARED    = (MIDIERR_BASE + 0);   /* header not prepared */
        public const uint MIDIERR_STILLPLAYING  = (MIDIERR_BASE + 1);   /* still something playing */
        public const uint MIDIERR_NOMAP         = (MIDIERR_BASE + 2);   /* no configured instruments */
        public const uint MIDIERR_NOTREADY      = (MIDIERR_BASE + 3);   /* hardware is still busy */
        public const uint MIDIERR_NODEVICE      = (MIDIERR_BASE + 4);   /* port no longer connected */
        public const uint MIDIERR_INVALIDSETUP  = (MIDIERR_BASE + 5);   /* invalid MIF */
        public const uint MIDIERR_BADOPENMODE   = (MIDIERR_BASE + 6);   /* operation unsupported w/ open mode */
        public const uint MIDIERR_DONT_CONTINUE = (MIDIERR_BASE + 7);   /* thru device 'eating' a message */
        public const uint MIDIERR_LASTERROR     = (MIDIERR_BASE + 7);   /* last error in range */
 
      // callback flags for midiStreamOpen
        public const uint CALLBACK_TYPEMASK = 0x00070000;    /* callback type mask */
        public const uint CALLBACK_NULL     = 0x00000000;    /* no callback */
        public const uint CALLBACK_WINDOW   = 0x00010000;    /* dwCallback is a HWND */
        public const uint CALLBACK_TASK     = 0x00020000;    /* dwCallback is a HTASK */
        public const uint CALLBACK_FUNCTION = 0x00030000;    /* dwCallback is a FARPROC */
        /// <summary>
        /// Same value as CALLBACK_TASK, so the flag alone cannot tell the two apart.
        /// </summary>
        public const uint CALLBACK_THREAD   = (CALLBACK_TASK); /* thread ID replaces 16 bit task */
        public const uint CALLBACK_EVENT    = 0x00050000;    /* dwCallback is an EVENT Handle */
 
 
      // for midiOutGetDevCaps
        public const ushort MIDICAPS_VOLUME   = 0x0001; /* supports volume control */
        public const ushort MIDICAPS_LRVOLUME = 0x0002; /* separate left-right volume control */
        public const ushort MIDICAPS_CACHE    = 0x0004;
        public const ushort MIDICAPS_STREAM   = 0x0008; /* driver supports midiStreamOut directly */

     
      // technology values of midiOutCaps
        public const ushort MOD_MIDIPORT    = 1;  /* output port */
        public const ushort MOD_SYNTH       = 2;  /* generic internal synth */
        public const ushort MOD_SQSYNTH     = 3;  /* square wave internal synth */
        public const ushort MOD_FMSYNTH     = 4;  /* FM internal synth */
        public const ushort MOD_MAPPER      = 5;  /* MIDI mapper */
        public const ushort MOD_WAVETABLE   = 6;  /* hardware wavetable synth */
        public const ushort MOD_SWSYNTH     = 7;  /* software synth */


        // for midiStreamProperty
        public const uint MIDIPROP_SET   = (0x80000000);
        public const uint MIDIPROP_GET   = (0x40000000);
        public const uint MIDIPROP_TIMEDIV = (0x00000001);
        public const uint MIDIPROP_TEMPO   = (0x00000002);
 
        // for midiStreamOut
        public const byte MEVT_SHORTMSG   = (0);
        public const byte MEVT_TEMPO      = (1);
        public const byte MEVT_NOP        = (2);
        public const byte MEVT_CALLBACK   = (0x40);
        public const byte MEVT_LONGMSG    = (0x80);
        public const byte MEVT_COMMENT    = (0x82);
        public const byte MEVT_VERSION    = (0x84);

        /// <summary>
        /// Flags tested on the full event dword; they are the top-byte codes above shifted left by
        /// 24.
        /// </summary>
        public const uint MEVT_F_SHORT    = (0x00000000);
        public const uint MEVT_F_LONG     = (0x80000000);
        public const uint MEVT_F_CALLBACK = (0x40000000);

 
        // MIDI callback messages
        public const int MOM_OPEN     = 0x3C7;
        public const int MOM_CLOSE    = 0x3C8;
        public const int MOM_DONE     = 0x3C9;
        public const int MOM_POSITIONCB = 0x3CA;

    
        // for midiOutPrepareHeader, midiOutUnprepareHeader MIDIHDR
        public const uint MHDR_DONE       = 0x00000001       ; /* done bit */
        public const uint MHDR_PREPARED   = 0x00000002       ; /* set if start up header successful */
        public const uint MHDR_INQUEUE    = 0x00000004       ; /* reserved for driver */
        public const uint MHDR_ISSTRM     = 0x00000008       ; /* Buffer is stream buffer */
        public const uint MHDR_SENDING    = 0x00000020       ; /* internal to thunking */
        public const uint MHDR_MAPPED     = 0x00001000         /* internal to thunking */;
        public const uint MHDR_SHADOWHDR  = 0x00002000       ; /* internal to thunking */
 
        /// <summary>
        /// MHDR_VALID is the union of every flag above: 0x01|0x02|0x04|0x08|0x20 = 0x2F,
        /// MAPPED|SHADOWHDR = 0x3000, and the three mapping bits 0xE0000000. MHDR_SAVE drops the
        /// low 0x2F bits, and MHDR_WRITEABLE keeps only the top three.
        /// </summary>
        public const uint MHDR_VALID      = 0xE000302F       ; /* all valid flags */
        public const uint MHDR_SAVE       = 0xE0003000       ; /* All valid flags for saving */
        public const uint MHDR_WRITEABLE  = 0xE0000000       ; /* All valid flags writeable */
        public const uint MHDR_GENERALMIDI = (0x80000000);
        public const uint MHDR_GMDRUM     = (0x40000000);
        public const uint MHDR_MAPPINGTABLE= (0x20000000);

        // for midiOutGetDevCaps
        public const uint MAXPNAMELEN = 32 ;              /* max product name length (including NULL) */

       [DllImport("winmm.dll")]
        public static extern uint mciSendString(
            string command, //Pseudo-SQL command
            string returnString, //Return string, if required
            uint returnSize, //Size of return string
            uint handle //Window handle if notify is used
        );
        [DllImport("winmm.dll")]
        public static extern uint midiInGetDevCaps(
            uint deviceId,                                       // device ID
            ref midiInCaps midiInCaps,                          // receives capabilities
            int size                                            // size of midiInCaps structure
        );
        [DllImport("winmm.dll")]
        public static extern uint midiInGetNumDevs();
        [DllImport("winmm.dll")]
        public static extern uint midiOutGetDevCaps(
            uint deviceId,                                       // device ID
            ref midiOutCaps midiOutCaps,                        // receives capabilities
            int size                                            // size of midiOutCaps structure
        );
        [DllImport("winmm.dll")]
        public static extern uint midiOutGetNumDevs();
        [DllImport("winmm.dll")]
        public static extern uint midiOutPrepareHeader(
            int handle,              // handle to the midi out device
            IntPtr headerPtr,               // pointer to a midiHeader structure
            int sizeOfMidiHeader            // size of midiHeader
        );
        [DllImport("winmm.dll")]
        public static extern uint midiOutReset(int handle);           // handle obtained with midiOutOpen

        /// <summary>
        /// Sends a short MIDI message to the specified MIDI output device
        /// This function can also be used with MIDI streams
        /// For MIDI streams, you must specify a handle to a MIDI output device, not a MIDI stream 
        ///returns MMSYSERR_NOERROR if successful
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern uint midiOutShortMsg(int handle, uint shortMsg);
        [DllImport("winmm.dll")]
        public static extern uint midiOutUnprepareHeader(int handle, IntPtr headerPtr, int sizeOfMidiHeader);
        [DllImport("winmm.dll")]
        public static extern uint midiStreamClose(int handle);
        /// <summary>
        /// reserved is the device count and must be 1. flag takes a CALLBACK_ value that says how
        /// proc is read, and handle receives the stream handle used by the other midiStream calls.
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern uint midiStreamOpen
        (
            ref int handle,        // handle to the open midi stream
            ref int deviceID,      // identifier of the MIDI device  
            int reserved,          // number of devices, must be 1
            IntPtr proc,           // address to an open midi stream callback fn
            int instance,          // callback user instance data
            uint flag               // flags
        );
        /// <summary>
        /// The header must first be prepared with midiOutPrepareHeader on the same handle, or the
        /// call returns MIDIERR_UNPREPARED.
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern uint midiStreamOut(int handle, IntPtr headerPtr, int sizeOfMidiHeader);
        [DllImport("winmm.dll")]
        public static extern uint midiStreamPause(int handle);
        [DllImport("winmm.dll")]
        public static extern uint midiStreamPosition(int handle, ref mmtime t, int sizeOfTime);

        /// <summary>
        /// Gets or sets properties of the specified MIDI output stream.
        /// </summary>
        /// <param name="handle"> handle to an open MIDI stream </param>
        /// <param name="p">MIDI property (reference to a structure)</param>
        /// <param name="flags">flags for getting and setting properties</param>
        [DllImport("winmm.dll")]
        public static extern uint midiStreamProperty(int handle, ref property p, uint flags);
        [DllImport("winmm.dll")]
        public static extern uint midiStreamRestart(int handle);
        [DllImport("winmm.dll")]
        public static extern uint midiStreamStop(int handle);

        /// <summary>
        /// Get the capabilities of the midi out device 0
        /// </summary>
        public static midiOutCaps getMidiOutCaps()
        {
            // Device IDs run from 0 to midiOutGetNumDevs() - 1.
            return getMidiOutCaps(0);
        }
        /// <summary>
        /// Get the capabilities of the given midi out device
        /// </summary>
        public static midiOutCaps getMidiOutCaps(uint deviceId)
        {
            // caps starts zeroed and the native call fills it in place. Marshal.SizeOf tells the
            // driver how many bytes it may write. The result code is discarded, so only the struct
            // reaches the caller.
            midiOutCaps caps = new midiOutCaps();
            midiOutGetDevCaps(deviceId, ref caps, Marshal.SizeOf(typeof(midiOutCaps)));
            return caps;
        }
        /// <summary>
        /// Returns a readable text for a multimedia result code
        /// </summary>
        public static string mmResultToString(uint result)
        {
            switch (result)
            {
                // The LASTERROR constants are left out. MMSYSERR_LASTERROR equals
                // MMSYSERR_NODRIVERCB (20) and MIDIERR_LASTERROR equals MIDIERR_DONT_CONTINUE
                // (71), and duplicate case labels would not compile. The MIDIERR range starts at
                // 64, so the two groups never share a value.
                case (MMSYSERR_NOERROR): return "no error";
                case (MMSYSERR_ERROR): return "unspecified error";
                case (MMSYSERR_BADDEVICEID): return "device ID out of range";
                case (MMSYSERR_NOTENABLED): return "driver failed enable";
                case (MMSYSERR_ALLOCATED): return "device already allocated";
                case (MMSYSERR_INVALHANDLE): return "device handle is invalid";
                case (MMSYSERR_NODRIVER): return "no device driver present";
                case (MMSYSERR_NOMEM): return "memory allocation error";
                case (MMSYSERR_NOTSUPPORTED): return "function isn't supported";
                case (MMSYSERR_BADERRNUM): return "error value out of range";
                case (MMSYSERR_INVALFLAG): return "invalid flag passed";
                case (MMSYSERR_INVALPARAM): return "invalid parameter passed";
                case (MMSYSERR_HANDLEBUSY): return "handle being used simultaneously on another thread (eg callback)";
                case (MMSYSERR_INVALIDALIAS): return "specified alias not found";
                case (MMSYSERR_BADDB): return "bad registry database";
                case (MMSYSERR_KEYNOTFOUND): return "registry key not found";
                case (MMSYSERR_READERROR): return "registry read error";
                case (MMSYSERR_WRITEERROR): return "registry write error";
                case (MMSYSERR_DELETEERROR): return "registry delete error";
                case (MMSYSERR_VALNOTFOUND): return "registry value not found";
                case (MMSYSERR_NODRIVERCB): return "driver does not call DriverCallback";
                case (MIDIERR_UNPREPARED): return "header not prepared";
                case (MIDIERR_STILLPLAYING): return "still something playing";
                case (MIDIERR_NOMAP): return "no configured instruments";
                case (MIDIERR_NOTREADY): return "hardware is still busy";
                case (MIDIERR_NODEVICE): return "port no longer connected";
                case (MIDIERR_INVALIDSETUP): return "invalid MIF";
                case (MIDIERR_BADOPENMODE): return "operation unsupported w/ open mode";
                case (MIDIERR_DONT_CONTINUE): return "thru device 'eating' a message";
                default: return "unknown error";
            }

        }
        public static uint getProperty(int handle, uint property)
        {
            mmsystem.property p;
            // sizeOfProperty must hold the struct size, 8 bytes for two uints, before the call.
            p.sizeOfProperty = (uint)Marshal.SizeOf(typeof(mmsystem.property));
            p.thisProperty = 0;
            // The selector is OR'd with the get flag, so MIDIPROP_TEMPO | MIDIPROP_GET =
            // 0x40000002. The result code is not returned, and thisProperty starts at 0, so a call
            // that writes nothing yields 0.
            uint result = midiStreamProperty(handle, ref p, property | MIDIPROP_GET);

            return p.thisProperty;
        }
        public static void setProperty(int handle, uint property, uint value)
        {
            mmsystem.property p;
            p.sizeOfProperty = (uint)Marshal.SizeOf(typeof(mmsystem.property));
            p.thisProperty = value;
            // MIDIPROP_TIMEDIV | MIDIPROP_SET gives 0x80000001. The result code is not passed back
            // to the caller.
            uint result = midiStreamProperty(handle, ref p, property | MIDIPROP_SET);
        }

        /// <summary>
        /// Builds a pitch bend message. MIDI data bytes are 7-bit, so lsb and msb are expected in
        /// 0-127.
        /// </summary>
        public static mmsystem.shortEvent_union mkEventBend(byte ch, byte msb, byte lsb)
        {
            mmsystem.shortEvent_union midi_event;
            midi_event = new shortEvent_union();
            // ch must be 0-15, because it is OR'd into the low nibble of the status byte. A larger
            // value would change the message type, and the same holds for the control and program
            // builders.
            midi_event.msg.loWloB = (byte)(0xE0 | ch); //loWloB: status;
            midi_event.msg.loWhiB = lsb;              //loWhiB: data1
            midi_event.msg.hiWloB = msb;              //hiWloB: data2;
            midi_event.msg.hiWhiB = 0;                //hiWhiB: 0
            return midi_event;
        }
        public static mmsystem.shortEvent_union mkEventControl(byte ch, byte control, byte value)
        {
            mmsystem.shortEvent_union midi_event;
            midi_event = new shortEvent_union();
            midi_event.msg.loWloB = (byte)(0xB0 | ch); //loWloB: status;
            midi_event.msg.loWhiB = control;          //loWhiB: data1
            midi_event.msg.hiWloB = value;            //hiWloB: data2;
            midi_event.msg.hiWhiB = 0;                //hiWhiB: 0
            return midi_event;
        }

        public static mmsystem.shortEvent_union mkEventProgram(byte ch, byte program)
        {
            mmsystem.shortEvent_union midi_event;
            midi_event = new shortEvent_union();
            midi_event.msg.loWloB = (byte)(0xC0 | ch); //loWloB: status;
            midi_event.msg.loWhiB = program;          //loWhiB: data1
            // hiWloB is not assigned; the struct was zeroed by new, so the second data byte is 0,
            // as a program change carries only one data byte.
            midi_event.msg.hiWhiB = 0;                //hiWhiB: 0
            return midi_event;
        }
        /// <summary>
        ///  Play a wav file using MCI 
        /// </summary>
        public static void playMciWave()
        {
            uint result;
            // Later commands address the device by the alias, so they fail too if open fails. Each
            // result overwrites the previous one.
            result = mciSendString(@"open C:\temp\COMMUNICATOR_ringing.wav type waveaudio alias finch", null, 0, 0);
            result = mciSendString("set finch time format samples", null, 0, 0);

            // "wait" makes play return only when playback ends, so close does not cut the sound
            // off. The calling thread is blocked meanwhile.
            result = mciSendString("play finch wait", null, 0, 0);
            result = mciSendString("close finch", null, 0, 0);
        }

        /// <summary>
        /// Hold 32 bytes (256 bits)
        /// </summary>
        public struct bytes32
        {
            /// <summary>
            /// Thirty-two separate byte fields give the struct the same inline 32-byte layout as
            /// szPname[MAXPNAMELEN], with no marshaling attributes needed.
            /// </summary>
            byte c0;
            byte c1;
            byte c2;
            byte c3;
            byte c4;
            byte c5;
            byte c6;
            byte c7;
            byte c8;
            byte c9;
            byte cA;
            byte cB;
            byte cC;
            byte cD;
            byte cE;
            byte cF;
            byte c10;
            byte c11;
            byte c12;
            byte c13;
            byte c14;
            byte c15;
            byte c16;
            byte c17;
            byte c18;
            byte c19;
            byte c1A;
            byte c1B;
            byte c1C;
            byte c1D;
            byte c1E;
            byte c1F;
            /// <summary>
            /// set all 32 bytes to 0x78
            /// </summary>
            public void reset()
            {
                byte var = 0x78;
                // After reset no byte is zero and none is below 0x20, so ToString returns all 32
                // characters with no '#' escapes.
                c1F = c1E = c1D = c1C = c1B = c1A = c19 = c18 = c17 = c16 = c15 = c14 = c13 =
                      c12 = c11 = c10 = cF = cE = cD = cC = cB = cA = c9 = c8 = c7 = c6 = c5 =
                      c4 = c3 = c2 = c1 = c0 = var;
            }
            public override string ToString()
            {
                StringBuilder s = new StringBuilder();
                // Output stops at the first zero byte, matching the null-terminated szPname. A
                // name filling all 32 bytes is read to the end with no terminator.
                if ( c0 == 0x00) return s.ToString(); else s.Append(nameByte2string( c0));
                if ( c1 == 0x00) return s.ToString(); else s.Append(nameByte2string( c1));
                if ( c2 == 0x00) return s.ToString(); else s.Append(nameByte2string( c2));
                if ( c3 == 0x00) return s.ToString(); else s.Append(nameByte2string( c3));
                if ( c4 == 0x00) return s.ToString(); else s.Append(nameByte2string( c4));
                if ( c5 == 0x00) return s.ToString(); else s.Append(nameByte2string( c5));
                if ( c6 == 0x00) return s.ToString(); else s.Append(nameByte2string( c6));
                if ( c7 == 0x00) return s.ToString(); else s.Append(nameByte2string( c7));
                if ( c8 == 0x00) return s.ToString(); else s.Append(nameByte2string( c8));
                if ( c9 == 0x00) return s.ToString(); else s.Append(nameByte2string( c9));
                if ( cA == 0x00) return s.ToString(); else s.Append(nameByte2string( cA));
                if ( cB == 0x00) return s.ToString(); else s.Append(nameByte2string( cB));
                if ( cC == 0x00) return s.ToString(); else s.Append(nameByte2string( cC));
                if ( cD == 0x00) return s.ToString(); else s.Append(nameByte2string( cD));
                if ( cE == 0x00) return s.ToString(); else s.Append(nameByte2string( cE));
                if ( cF == 0x00) return s.ToString(); else s.Append(nameByte2string( cF));
                if (c10 == 0x00) return s.ToString(); else s.Append(nameByte2string(c10));
                if (c11 == 0x00) return s.ToString(); else s.Append(nameByte2string(c11));
                if (c12 == 0x00) return s.ToString(); else s.Append(nameByte2string(c12));
                if (c13 == 0x00) return s.ToString(); else s.Append(nameByte2string(c13));
                if (c14 == 0x00) return s.ToString(); else s.Append(nameByte2string(c14));
                if (c15 == 0x00) return s.ToString(); else s.Append(nameByte2string(c15));
                if (c16 == 0x00) return s.ToString(); else s.Append(nameByte2string(c16));
                if (c17 == 0x00) return s.ToString(); else s.Append(nameByte2string(c17));
                if (c18 == 0x00) return s.ToString(); else s.Append(nameByte2string(c18));
                if (c19 == 0x00) return s.ToString(); else s.Append(nameByte2string(c19));
                if (c1A == 0x00) return s.ToString(); else s.Append(nameByte2string(c1A));
                if (c1B == 0x00) return s.ToString(); else s.Append(nameByte2string(c1B));
                if (c1C == 0x00) return s.ToString(); else s.Append(nameByte2string(c1C));
                if (c1D == 0x00) return s.ToString(); else s.Append(nameByte2string(c1D));
                if (c1E == 0x00) return s.ToString(); else s.Append(nameByte2string(c1E));
                if (c1F == 0x00) return s.ToString(); else s.Append(nameByte2string(c1F));
                return s.ToString();
            }
            private string nameByte2string(byte character)
            {	// spaces are ok
                // Bytes below 0x20 are written as '#' plus the decimal value, so 0x09 gives "#9".
                // Bytes from 0x80 up become the char with the same code (U+0080-U+00FF) and are
                // not decoded with the ANSI code page.
                if (0x20 <= character)
                    return "" + (char)character;
                else
                    return "#" + character;
            }
        }

        /// <summary>
        /// A short MIDI-Event contains
        /// DWORD deltaTime; DWORD streamID; DWORD shortEvent;
        /// </summary>  
        public struct midiEventShort
        {
            /// <summary>
            /// Three 32-bit dwords: deltaTime, streamID and the event, 3 x 4 = 12 bytes.
            /// </summary>
            public const uint size = 12;  //3 dword

            public uint deltaTime;        // delta time before this event
            public uint streamID;         // reserved, must be 0
            public shortEvent_union evnt;

            public override string ToString()
            {
                StringBuilder s = new StringBuilder();
                // A zero delta prints seven spaces, the width of "d=" plus four digits and a
                // space, so the columns line up. Deltas above 9999 print wider.
                if (deltaTime!=0) s.Append("d=" + deltaTime.ToString("D4") + " " ); else s.Append("       ");
                if ((evnt.evnt & MEVT_F_LONG) != 0) s.Append("long\n"); else s.Append(evnt.ToString());
                return s.ToString();
            }
        }
        /// <summary>
        /// A MIDI-Event containing parameters
        /// </summary>
        public struct midiEventLong
        {
            public midiEventShort shortEvnt;

            public byte parameters;
            public uint size
            {
                get
                {
                    // With MEVT_F_LONG set, the low 24 bits of the event give the parameter length
                    // in bytes, so evnt 0x80000010 yields 12 + 16 = 28 bytes. Without it the event
                    // is the fixed 12 bytes.
                    if ((shortEvnt.evnt.evnt & MEVT_F_LONG) == 0) return midiEventShort.size;
                    else return (midiEventShort.size + (shortEvnt.evnt.evnt & 0x00FFFFFF)); // parameter length is between 0 and 2^24-1 bytes
                }
            }
        }
        /// <summary>
        /// A MIDIHDR structure defines the header used to identify an MIDIHDR buffer.
        /// </summary>
        public struct midihdr
        {
            /// <summary>
            /// Field order must follow MIDIHDR, because the driver reads fields by offset and this
            /// struct's marshaled size is passed as sizeOfMidiHeader. IntPtr fields are 4 or 8
            /// bytes depending on process bitness.
            /// </summary>
            public IntPtr pData;                // pointer to locked data block
            public uint bufferLength;               // length of data in data block
            public uint bytesRecorded;              // used for input only
            public uint user;                       // for client's use
            public uint flags;                      // assorted flags (see defines)
            public IntPtr next;                     // reserved for driver
            public uint reserved;                   // reserved for driver
            public uint offset;                     // Callback offset into buffer
            public uint uint1;                      // Reserved for MMSYSTEM
            public uint uint2;                      // Reserved for MMSYSTEM
            public uint uint3;                      // Reserved for MMSYSTEM
            public uint uint4;                      // Reserved for MMSYSTEM
            public uint uint5;                      // Reserved for MMSYSTEM
            public uint uint6;                      // Reserved for MMSYSTEM
            public uint uint7;                      // Reserved for MMSYSTEM
            public uint uint8;                      // Reserved for MMSYSTEM

            /// <summary>
            /// Lists each set status flag with a trailing ", ". The three mapping bits in the top
            /// byte are not listed.
            /// </summary>
            private string flags2string()
            {
                StringBuilder s = new StringBuilder("flags = ");
                if ((flags & MHDR_DONE) != 0) s.Append("done, ");
                if ((flags & MHDR_PREPARED) != 0) s.Append("prepared, ");
                if ((flags & MHDR_INQUEUE) != 0) s.Append("reserved, ");
                if ((flags & MHDR_ISSTRM) != 0) s.Append("stream, ");
                if ((flags & MHDR_SENDING) != 0) s.Append("(internal), ");
                if ((flags & MHDR_MAPPED) != 0) s.Append("(thunked), ");
                if ((flags & MHDR_SHADOWHDR) != 0) s.Append("(16bit), ");
                return s.ToString();
            }

            public override string ToString()
            {
                string debugStr;
                debugStr = "================\n" +
                           "midihdr\n" +
                           "pData = " + pData + "\n" +
                           "bufferLength = " + bufferLength + "\n" +
                           "bytesRecorded = " + bytesRecorded + "\n" +
                           "user = " + user + "\n" +
                           flags2string() + "\n" +
                           "next = " + next + "\n" +
                           "reserved = " + reserved + "\n" +
                           "offset = " + offset + "\n" +
                           "uint1 = " + uint1 + "\n" +
                           "uint2 = " + uint2 + "\n" +
                           "uint3 = " + uint3 + "\n" +
                           "uint4 = " + uint4 + "\n" +
                           "uint5 = " + uint5 + "\n" +
                           "uint6 = " + uint6 + "\n" +
                           "uint7 = " + uint7 + "\n" +
                           "uint8 = " + uint8 + "\n" +
                           "----------------\n";
                return debugStr;
            }
        }

        /// <summary>
        /// The MIDIINCAPS structure describes the capabilities of a MIDI input device. 
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct midiInCaps
        {
            /// <summary>
            /// Field order and sizes fix the marshaled layout read by midiInGetDevCaps, so keep
            /// them as they are.
            /// </summary>
            ushort mId;                  // wMid           // manufacturer identifier of the device driver for the MIDI input device.
            ushort pId;                  // wPid           // product identifier of the MIDI input device
            uint driverVersion;          // vDriverVersion // version number of the device driver for the MIDI input device
            bytes32 pName;               // szPname[32]    // product name in a null-terminated string.
            ushort support;              // dwSupport      // Field is reserved.
            public void reset()
            {
                mId = 0;
                pId = 0;
                pName.reset();
                driverVersion = 0;
                support = 0;
            }
            public override string ToString()
            {
                string debugStr = "================\n" +
                                  "midiInCaps = \n" +
                                  "manufacturer = " + mId + "\n" +
                                  "product = " + pId + "\n" +
                                  "version = " + driverVersion + "\n" +
                                  "name = " + pName + "\n" +
                                  "support = " + support + "\n" +
                                  "----------------\n";
                return debugStr;
            }
            public string name
            {
            	get { return  pName.ToString(); }
            }
        }
        /// <summary>
        /// The MIDIOUTCAPS structure describes the capabilities of a MIDI output device. 
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct midiOutCaps
        {
            /// <summary>
            /// Field order and sizes fix the marshaled layout and the size passed to
            /// midiOutGetDevCaps. Reordering or resizing one field shifts every later field.
            /// </summary>
            ushort mId;             // wMid
            ushort pId;             // wPid
            uint driverVersion;     // vDriverVersion  // version number of the device driver
            bytes32 pName;          // szPname[32]     // product name
            ushort technology;      // wTechnology     // device type, and can be one of the MOD_ values
            ushort voices;          // wVoices         // voices that the internal synthesizer supports
            ushort notes;           // wNotes          // notes that the internal synthesizer supports
            ushort channelMask;     // wChannelMask    // channels that the internal synthesizer responds to
            ushort support;         // dwSupport
            Guid mGuid;             // manufacturer guid
            Guid pGuid;             // product guid
            Guid nGuid;             // name guid

            public void reset()
            {
                mId = 0;
                pId = 0;
                pName.reset();
            	driverVersion = 0;
                technology = 0;
                voices = 0;
                notes = 0;
                channelMask = 0;
                support = 0;
                mGuid = Guid.Empty;
                pGuid = Guid.Empty;
                nGuid = Guid.Empty;
            }
            public override string ToString()
            {
                string debugStr = "================\n" +
                                  "midiOutCaps = \n" +
                                  "manufacturer = " + mId + "\n" +
                                  "product = " + pId + "\n" +
                                  "version = " + driverVersion + "\n" +
                                  "name = " + pName + "\n" +
                                  technology2string() + "\n" +
                                  "voices = " + voices + "\n" +
                                  "notes = " + notes + "\n" +
                                  "channelMask = " + channelMask + "\n" +
                                  support2string() +
                                  "manufacturerGuid = " + mGuid + "\n" +
                                  "productGuid = " + pGuid + "\n" +
                                  "nameGuid = " + nGuid + "\n" +
                                  "----------------\n";
                return debugStr;
            }
            public string name
            {
            	get { return  pName.ToString(); }
            }

            private string technology2string()
            {
                // Compares against the MOD_ constants 1-7; any other value prints as unknown.
                if (technology == MOD_MIDIPORT) return "technology = MIDI hardware port.";
                else if (technology == MOD_SYNTH) return "technology = Synthesizer.";
                else if (technology == MOD_SQSYNTH) return "technology = Square wave synthesizer.";
                else if (technology == MOD_FMSYNTH) return "technology = FM synthesizer.";
                else if (technology == MOD_MAPPER) return "technology = Microsoft MIDI mapper.";
                else if (technology == MOD_WAVETABLE) return "technology = Hardware wavetable synthesizer.";
                else if (technology == MOD_SWSYNTH) return "technology = Software synthesizer.";
                else return "technology = unknown";
            }
            private string support2string()
            {
                StringBuilder s = new StringBuilder();
                // Zero prints one line. Each set bit adds its own line, so several can appear
                // together.
                if (support == 0) s.Append("no optional support\n");
                if ((support & MIDICAPS_VOLUME) != 0) s.Append("supports volume control\n");
                if ((support & MIDICAPS_LRVOLUME) != 0) s.Append("separate left-right volume control\n");
                if ((support & MIDICAPS_CACHE) != 0) s.Append("supports cache\n");
                if ((support & MIDICAPS_STREAM) != 0) s.Append("supports midiStreamOut directly\n");
                return s.ToString();
            }
        }

        /// <summary>
        /// 4 Bytes =^ 4*8 = 32 Bits 
        /// </summary>
        public struct msg4bytes
        {
            public const uint size = 4;

            public byte loWloB;  //8 bits //LoWLoB         status byte        
            //Lo-word, Lo-B 
            public byte loWhiB;  //8 bits //LoWHiB         data byte 1  
            //Lo-word, Hi-B 
            public byte hiWloB;  //8 bits //HiWLoB         data byte 2 
            //Hi-word, Lo-B
            public byte hiWhiB;  //8 bits //HiWHiB         event type 
            //Hi-word, Hi-B
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("loWloB = " + loWloB + "\n");
                sb.Append("loWhiB = " + loWhiB + "\n");
                sb.Append("hiWloB = " + hiWloB + "\n");
                sb.Append("hiWhiB = " + hiWhiB + "\n");

                return sb.ToString();
            }
        }

        /// <summary>
        /// midi Event Union (short MIDI-Messages)
        /// ShortMsg is a 4*byte (or a dword)
        /// Below describes the ShortMsg format
        /// Lo-word, Lo-B:     status byte        (first byte)
        /// Lo-word, Hi-B:    data byte 1  (second)
        /// Hi-word, Lo-B: data byte 2 (third byte)
        /// Hi-word, Hi-B:         event type  (fourth byte)
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct shortEvent_union
        {
            public const uint size = 4;
            /// <summary>
            /// evnt and msg share offset 0, so setting the four bytes sets the dword the API reads.
            /// On little-endian Windows loWloB is the lowest byte, so status 0xB2, data1 0x07,
            /// data2 0x64 and a zero type byte read as evnt 0x006407B2.
            /// </summary>
            [FieldOffset(0)] public uint evnt;
            [FieldOffset(0)] public msg4bytes msg;
            public shortEvent_union(msg4bytes msg)
            {
                // A struct constructor must assign every field. Zeroing the whole struct first
                // satisfies that, and because evnt overlaps msg the result holds exactly the given
                // bytes.
                this = new shortEvent_union();
                this.msg = msg;
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                // In a long event the low 24 bits are a byte count, not a message, so decoding
                // stops here.
                if ((evnt & MEVT_F_LONG) != 0)
                {
                    sb.Append("****************** Error: long event\n");
                    return sb.ToString();
                }
                if ((evnt & MEVT_F_CALLBACK) != 0) sb.Append("CB "); else sb.Append("   ");
                byte channel;
                // The callback bit is masked off first so a tempo or NOP event flagged with
                // MEVT_CALLBACK still matches. Type 0 (MEVT_SHORTMSG) and any unlisted type fall
                // to default and are decoded as a channel message.
                switch (msg.hiWhiB & ~MEVT_CALLBACK)
                {
                    // For tempo events the low 24 bits carry the tempo, so the whole dword is
                    // printed in hex along with its bytes.
                    case MEVT_TEMPO: { sb.Append("MEVT_TEMPO, "); sb.Append("evnt: x" + evnt.ToString("X2") + ", "); sb.Append("parms: " + msg.ToString()); break; }
                    case MEVT_NOP: { sb.Append("MEVT_NOP, "); break; }
                    default:
                        {
                            // A first byte below 0x80 is a data byte, not a status byte, so only
                            // the prefix and the newline are written.
                            if ((msg.loWloB & 0x80) != 0)
                            {
                                // Status bytes 0xF0-0xFF carry no channel nibble.
                                if ((msg.loWloB & 0xf0) == 0xf0) // assume it's some kind of system message
                                {
                                    sb.Append("System message, ");
                                }
                                else
                                {
                                    // The low nibble is the channel, 0-15, so status 0x93 reads as
                                    // NoteOn ch3.
                                    channel = (byte)(msg.loWloB & 0x0f);
                                    switch (msg.loWloB & 0xf0)
                                    {
                                        case 0x80: { sb.Append("NoteOff ch" + channel); sb.Append(", key=" + msg.loWhiB); sb.Append(", vel=" + msg.hiWloB); break; }
                                        case 0x90: { sb.Append("NoteOn ch" + channel); sb.Append(", key=" + msg.loWhiB); sb.Append(", vel=" + msg.hiWloB); break; }
                                        case 0xA0: { sb.Append("PolyKeyPress ch" + channel); sb.Append(", key=" + msg.loWhiB); sb.Append(", val=" + msg.hiWloB); break; }
                                        case 0xB0: { sb.Append("CtrlChange ch" + channel); sb.Append(", ctrl=" + msg.loWhiB); sb.Append(", val=" + msg.hiWloB); break; }
                                        case 0xC0: { sb.Append("ProgChange ch" + channel); sb.Append(", prog=" + msg.loWhiB); break; }
                                        case 0xD0: { sb.Append("ChPress ch" + channel); sb.Append(", val=" + msg.loWhiB); break; }
                                        case 0xE0: { sb.Append("PbChange ch" + channel); sb.Append(", msb=" + msg.loWhiB); sb.Append(", lsb=" + msg.hiWloB); break; }
                                    }
                                }
                            }
                            break;
                        }
                }
                sb.Append("\n");
                return sb.ToString();
            }
        }

        /// <summary>
        /// A delegate turned into the proc pointer for midiStreamOpen must stay referenced while
        /// the stream is open. Otherwise the garbage collector may collect it while native code
        /// still calls it.
        /// </summary>
        public delegate void callBack(int handle, int msg, int instance, int param1, int param2);

        public struct mmtime
        {
            /// <summary>
            /// The enum's underlying int is 4 bytes, matching the UINT type field. Set it before
            /// midiStreamPosition to request which union member is filled.
            /// </summary>
            public timeTag type;          //       Type UINT 
            public enum timeTag
            {
                msecs = 0x0001,
                samples = 0x0002,
                bytes = 0x0004,
                smpte = 0x0008,
                midiTime = 0x0010,   /* MIDI */
                midiTicks = 0x0020,
            };
        
            public mmtime_union union;
            
            [StructLayout(LayoutKind.Explicit)] 
	        public struct mmtime_union    
	        {
                /// <summary>
                /// All members overlap at offset 0; the largest, smpte, makes the union 8 bytes.
                /// </summary>
                [FieldOffset(0)]public uint ms;             // The playback time in milliseconds.
                [FieldOffset(0)]public uint sample;         // The position in samples. 
                [FieldOffset(0)]public uint cb;             // The playback time in streaming buffer bytes. 
                [FieldOffset(0)]public uint ticks;          // The playback time in ticks. 
                [FieldOffset(0)]public smpte smpte;         // The playback time in SMPTE format. 
                [FieldOffset(0)]public uint songptrpos;     // The playback time in song pointer format. 
	        }
            public struct smpte
            {
                /// <summary>
                /// Eight bytes in all, padding included, so the union keeps its native size.
                /// </summary>
                public byte hour;       //hour
                public byte min;        //minutes
                public byte sec;        //seconds
                public byte frame;      //frames
                public byte fps;        //frame rate
                public byte dummy;      //padding
                public byte pad1;
                public byte pad2;
            };
        };

        /// <summary>
        /// A MIDIPROP structure is used by midiStreamProperty to set or retreive the properties of the specified output stream.
        /// typedef struct midiproptimediv_tag {
        /// DWORD cbStruct;     // size of structure 
        /// DWORD dwTimeDiv; 
        /// } MIDIPROPTIMEDIV, FAR *LPMIDIPROPTIMEDIV;
        /// </summary>
        public struct property
        {
            /// <summary>
            /// Two dwords, 8 bytes, matching the MIDIPROPTIMEDIV and MIDIPROPTEMPO layouts. What
            /// thisProperty means depends on the selector passed with it.
            /// </summary>
            public uint sizeOfProperty;
            public uint thisProperty;
        }
    }
}

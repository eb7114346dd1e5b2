/*
 * Declares the player states and recalculation modes, the callback delegates, and three
 * interfaces. The interfaces split playback into a shared play contract, a UI control surface and
 * a server that also accepts events.
 */
using System.Windows.Threading;
using MCOMObjectLib;

namespace MExcelDefinition {
    public enum IMExcel_states {
        closed, openPrepared, paused, playing,
    }
    public enum IMExcel_modes {
        book, sheet, selection, none,
    }
    public delegate void cbDone();
    public delegate void cbDirty();
    /// <summary>
    /// Receives the current position both as a timeWithFraction and as a double.
    /// </summary>
    public delegate void cbTime(timeWithFraction timeWF, double time);

    public interface IMExcelPlay {
        IMExcel_states state { get; }
        bool next(ref double timeDbl);
        void pause();
        void proceed();
        bool previous(ref double timeDbl);
        timeWithFraction setStartTime(timeWithFraction timeWF, ref double timeDbl);
    }
    /// <summary>
    /// The UI side sets up its stream with all three callbacks and a Dispatcher.
    /// </summary>
    public interface IMExcelUIControl : IMExcelPlay {
        void disposeStream();
        void initializeStream(cbDone callbackDone, cbTime callbackTime, cbDirty callbackIsDirty, Dispatcher dispatcher);
        void recalculate(IMExcel_modes mode);
        void selectCell(cell_info_t cell);
        void set_hideList(bool hide);
    }
    /// <summary>
    /// Because a server also implements IMExcelAddEvents, an EventAdder can feed it directly.
    /// </summary>
    public interface IMExcelServer : IMExcelPlay, IMExcelAddEvents {
        void adviceCallbacks(cbDone callbackDone, cbTime callbackTime, Dispatcher dispatcher);
        void close();
        void open();
        void prepare();
        void unadviceCallbacks();
        void unprepare();
    }
}

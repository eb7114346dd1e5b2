/*
 * Turns a list of cell records into calls on an IMExcelAddEvents sink. EventAdder first sets the
 * sink's start time from the first cell. It then goes through every cell in list order and uses
 * the cell's tag and property to pick the matching add call: note, bend, control, program change
 * or tempo. Cells whose tag or property has no case are skipped, and the bool results of the add
 * calls are ignored.
 */
using System;
using System.Collections.Generic;
using MCOMObjectLib;

namespace MExcelDefinition {
    public interface IMExcelMenuCommands {
        void embedChannelCell();
        void embedGlobalCell();
        void embedNoteCell();
        void OpenPlayControl();
        void OpenMIDIsetup();
    }

    public interface IMExcelAddEvents {
        void setStartTime(double time);
        bool addNote(double pitch, double time, double length, double expression, int instrumentNo);
        bool addProgramChange(int program, double time, int instrumentNo);
        bool addControl(int control, double value, double time, int instrumentNo);
        bool addBend(double value, double time, int instrumentNo);
        void addTempoChange(double tempo, double time);
        void close();
    }
    public class EventAdder {
        IMExcelAddEvents m_addEvents;

        /// <summary>
        /// The sink is held for the adder's whole life and is used by every later call.
        /// </summary>
        public EventAdder(IMExcelAddEvents addEvents) {
            m_addEvents = addEvents;
        }

        /// <summary>
        /// The Find predicate accepts every cell, so it returns the first one. The start time is
        /// therefore the first cell's time, not the smallest time in the list. An empty list sets
        /// no start time and adds nothing. The sink's close is not called here.
        /// </summary>
        public void addEvents(List<cell_info_t> cells) {
            if (0 < cells.Count)
                m_addEvents.setStartTime(cells.Find(
                    (cell_info_t cit) => {
                        return true;
                    }).cellInfo.time);
            foreach (cell_info_t cell in cells) {
                addCell(cell);
            }
        }
        void addCell(cell_info_t cell) {
            switch (cell.cellInfo.tag) {
            // The note's velocity is passed as the expression argument, and its channel as the
            // instrument number.
            case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_note:
                m_addEvents.addNote(cell.cellInfo.info.note.pitch, cell.cellInfo.time
                 , cell.cellInfo.info.note.length, cell.cellInfo.info.note.velocity
                 , cell.cellInfo.info.note.channel
                );
                break;
            case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_channel:
                // A channel property with no case below adds nothing.
                switch(cell.cellInfo.info.channel.prop) {
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_bend :
                    m_addEvents.addBend(cell.cellInfo.info.channel.value, cell.cellInfo.time
                        , cell.cellInfo.info.channel.channel
                    );
                    break;
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_control :
                    m_addEvents.addControl(cell.cellInfo.info.channel.control, cell.cellInfo.info.channel.value, cell.cellInfo.time
                        , cell.cellInfo.info.channel.channel
                    );
                    break;
                // An instrument property becomes a program change on the cell's own channel, with
                // the value cast to int.
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument  :
                    m_addEvents.addProgramChange((int)cell.cellInfo.info.channel.value, cell.cellInfo.time
                        , cell.cellInfo.info.channel.channel
                    );
                    break;
                }
                break;
            case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_global:
                switch(cell.cellInfo.info.@global.prop) {
                // A global program change always goes to instrument 0, whatever channel the cell
                // was on.
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_program :
                    m_addEvents.addProgramChange((int)cell.cellInfo.info.@global.value, cell.cellInfo.time
                        , 0
                    );
                    break;
                // A tempo change carries no instrument number.
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo   :
                    m_addEvents.addTempoChange(cell.cellInfo.info.@global.value, cell.cellInfo.time
                    );
                    break;
                }
                break;
            }
        }
    }
}

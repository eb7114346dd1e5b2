/*
 * Supplies Excel's ribbon with custom XML from an embedded resource and handles that XML's
 * callbacks, forwarding most of them to ThisAddIn. The callbacks are found by name from the XML,
 * so renaming a public method here breaks its ribbon control.
 */
using System;
using System.Reflection;
using System.Resources;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using MExcelToMidi;
using MExcelDefinition;

namespace MExcel
{
	public class RibbonExtension : Microsoft.Office.Core.IRibbonExtensibility
	{
		Microsoft.Office.Core.IRibbonUI m_Ribbon;
		ThisAddIn m_addIn;

		public RibbonExtension(ThisAddIn addIn)
		{
			m_addIn = addIn;
		}

		/// <summary>
		/// Reads the embedded resource MExcel.CustomUi.xml fully and returns it as the ribbon
		/// definition.
		/// </summary>
		public string GetCustomUI(string RibbonID)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			using (Stream stream = assembly.GetManifestResourceStream("MExcel.CustomUi.xml"))
			{
				return new StreamReader(stream).ReadToEnd();
			}
		}


		#region Ribbon Callbacks
		//Create callback methods here. For more information about adding callback methods, visit http://go.microsoft.com/fwlink/?LinkID=271226

		public void OnLoad(IRibbonUI ribbon)
		{
			// Keeps the ribbon interface that Office passes in once the custom UI loads.
			m_Ribbon = ribbon;
		}

		public void InsertChannelEvent(IRibbonControl button)
		{
			m_addIn.embedChannelCell();
		}
		public void InserGlobalEvent(IRibbonControl button)
		{
			m_addIn.embedGlobalCell();
		}

		public void InsertNoteEvent(IRibbonControl button)
		{
			m_addIn.embedNoteCell();

		}
		/// <summary>
		/// "idAbout" opens the About dialog modally. "idHelp" and any other id open help.
		/// </summary>
		public void OpenHelpIndex(IRibbonControl button, string selectedId, int selectedIndex)
		{
			if (selectedId.Equals("idHelp"))
			{
				m_addIn.openHelp();
			}
			else if (selectedId.Equals("idAbout"))
			{
				new AboutDlg().ShowDialog();
			}
            else m_addIn.openHelp();

		}
        public void OpenMIDIsetup(IRibbonControl button)
        {
            m_addIn.OpenMIDIsetup();
        }
    

		public void OpenPlayControl(IRibbonControl button)
		{
			m_addIn.OpenPlayControl();
		}

		public void ReadMidiFile(IRibbonControl button)
		{
			m_addIn.ReadMidiFile();

		}

		public void SaveMidiFile(IRibbonControl button)
		{
			m_addIn.SaveMidiFile();
		}
		/// <summary>
		/// Setting CancelDefault to false lets Excel's own command run after this callback. The
		/// same holds for Copy, Paste and GroupCells.
		/// </summary>
		public void Cut(IRibbonControl control, ref bool CancelDefault)
		{
			CancelDefault = false;
		}
		public void Copy(IRibbonControl control, ref bool CancelDefault)
		{
			CancelDefault = false;
		}
		public void Paste(IRibbonControl control, ref bool CancelDefault)
		{
			CancelDefault = false;
		}
		public void GroupCells(IRibbonControl control, ref bool CancelDefault)
		{
			CancelDefault = false;
		}
		#endregion
	}
}

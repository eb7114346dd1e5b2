/*
 * Declares the Office add-in and command bar interfaces that managed code calls through COM, so it
 * can list add-ins, read and set their properties, and list or add a command bar's controls. Each
 * property accessor is bound to a DispId, and every string property is passed as a BSTR.
 */
using System;
using Accessibility;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Microsoft.Office.Core
{
	/// <summary>
	/// Local copies of Office COM interfaces, matched by GUID through TypeIdentifier, so there is
	/// no runtime dependency on the Office primary interop assembly. GUIDs and DispIds must match
	/// the Office type library exactly.
	/// </summary>
	[ComImport]
	[Guid("000C0339-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[DefaultMember("Item")]
	public interface COMAddIns : _IMsoDispObj, IEnumerable
	{
		/// <summary>
		/// DispId -4 is DISPID_NEWENUM. The custom marshaler turns the COM IEnumVARIANT into an
		/// IEnumerator so that foreach works.
		/// </summary>
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
	}

	/// <summary>
	/// Only Caption is declared here. The other members of a control come through
	/// _IMsoOleAccDispObj and IAccessible.
	/// </summary>
	[ComImport]
	[Guid("000C0308-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	public interface CommandBarControl : _IMsoOleAccDispObj, IAccessible
	{
		string Caption
		{
			// The getter and setter share one DispId, because COM tells a property get from a put
			// by the invoke kind, not by the id.
			[DispId(1610874883)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(1610874883)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}

	[ComImport]
	[Guid("000C0304-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	public interface CommandBar : _IMsoOleAccDispObj, IAccessible
	{
		/// <summary>
		/// Controls uses the same DispId number as CommandBarControl.Caption. Dispatch ids are
		/// scoped to each interface, so the two do not clash.
		/// </summary>
		CommandBarControls Controls
		{
			[DispId(1610874883)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		string Name
		{
			[DispId(1610874894)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(1610874894)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}

	[DefaultMember("Item")]
	[ComImport]
	[Guid("000C0306-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	public interface CommandBarControls : _IMsoDispObj, IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();

		/// <summary>
		/// Optional parameters are marshalled as VARIANTs. Leaving them out lets Office apply its
		/// own defaults.
		/// </summary>
		[DispId(1610809344)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CommandBarControl Add([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Type, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Id, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Parameter, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Before, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Temporary);
	}

	/// <summary>
	/// The default member is Description, which matches the DispId 0 on its accessors.
	/// </summary>
	[ComImport]
	[DefaultMember("Description")]
	[Guid("000C033A-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	public interface COMAddIn : _IMsoDispObj
	{
		/// <summary>
		/// Application and Parent come back as IDispatch in a plain object, so callers must cast
		/// them or use late binding.
		/// </summary>
		object Application
		{
			[DispId(1610743808)]
			[return: MarshalAs(UnmanagedType.IDispatch)]
			get;
		}

		int Creator
		{
			[DispId(1610743809)]
			get;
		}

		string Description
		{
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		string ProgId
		{
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		string Guid
		{
			[DispId(4)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// By default, COM interop marshals this bool as a VARIANT_BOOL in both directions.
		/// </summary>
		bool Connect
		{
			[DispId(6)]
			get;
			[DispId(6)]
			[param: In]
			set;
		}

		/// <summary>
		/// Object is marshalled as IDispatch both ways, so a managed object set here must be
		/// reachable through IDispatch.
		/// </summary>
		object Object
		{
			[DispId(7)]
			[return: MarshalAs(UnmanagedType.IDispatch)]
			get;
			[DispId(7)]
			[param: In]
			[param: MarshalAs(UnmanagedType.IDispatch)]
			set;
		}

		object Parent
		{
			[DispId(8)]
			[return: MarshalAs(UnmanagedType.IDispatch)]
			get;
		}
	}
}

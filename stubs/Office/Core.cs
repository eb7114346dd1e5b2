// Stand-in for Microsoft Office's shared object model (Microsoft.Office.Core), part of the Excel
// stand-in (see Excel.cs): the members the project names. Custom document properties are kept
// in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1,
    }

    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeBoolean = 2,
        msoPropertyTypeDate = 3,
        msoPropertyTypeString = 4,
        msoPropertyTypeFloat = 5,
    }

    /// <summary>
    /// A workbook's custom document properties, by name.
    /// </summary>
    public class DocumentProperties : IEnumerable
    {
        internal readonly List<DocumentProperty> properties = new List<DocumentProperty>();

        public int Count { get { return properties.Count; } }

        public DocumentProperty this[object Index]
        {
            get { return Index is string ? properties.First(p => p.Name == (string)Index) : properties[Convert.ToInt32(Index) - 1]; }
        }

        /// <summary>
        /// LinkToContent and LinkSource are ignored in this stub, so a property never links to a
        /// cell range, unlike Office, which links it to LinkSource when LinkToContent is true.
        /// </summary>
        public DocumentProperty Add(string Name, bool LinkToContent, object Type, object Value, object LinkSource)
        {
            DocumentProperty property = new DocumentProperty(this, Name, (MsoDocProperties)Type, Value);
            properties.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() { return properties.ToList().GetEnumerator(); }
    }

    public class DocumentProperty
    {
        readonly DocumentProperties m_parent;

        internal DocumentProperty(DocumentProperties parent, string name, MsoDocProperties type, object value)
        {
            m_parent = parent;
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; set; }
        public MsoDocProperties Type { get; private set; }
        public dynamic Value { get; set; }

        public void Delete() { m_parent.properties.Remove(this); }
    }
}

namespace Microsoft.Office.Core
{
    // Declared for the add-in's ribbon, command bars and events, which do not run here.

    public interface _IMsoDispObj
    {
        object Application { get; }
        int Creator { get; }
    }

    public interface _IMsoOleAccDispObj : _IMsoDispObj
    {
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface CommandBars : IEnumerable
    {
    }

    public interface CommandBarButton
    {
    }

    public enum MsoSyncEventType
    {
        msoSyncEventDownloadInitiated = 0,
    }
}

// Stand-in for the host's ESRI.ArcGIS.esriSystem namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ESRI.ArcGIS.esriSystem
{
    public interface IArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object unk);
        void RemoveAll();
    }

    public interface IClone
    {
        IClone Clone();
    }

    public interface IPropertySet
    {
        int Count { get; }
        object GetProperty(string Name);
        void SetProperty(string Name, object Value);
        void GetAllProperties(out object names, out object values);
    }

    public interface IXmlPropertySet2
    {
        string GetXml(string propertyPath);
        void SetXml(string xml);
        void InitGeneric(string rootElement);
        void SaveAsFile(string xslPath, string xslParams, bool saveAsXML, ref string FileName);
    }

    public interface IUID
    {
        object Value { get; set; }
        int SubType { get; set; }
    }

    public interface IEnumBSTR
    {
        string Next();
        void Reset();
    }

    public interface IName
    {
        object Open();
        string NameString { get; set; }
    }

    public interface IEnumName
    {
        IName Next();
        void Reset();
    }

    public interface IPersist
    {
        void GetClassID(out Guid pClassID);
    }

    public interface IPersistStream : IPersist
    {
        void IsDirty();
        void Load(IStream pstm);
        void Save(IStream pstm, int fClearDirty);
        void GetSizeMax(out _ULARGE_INTEGER pcbSize);
    }

    public interface IStream
    {
    }

    public interface IStatusBar
    {
        IStepProgressor ProgressBar { get; }
        void HideProgressBar();
    }

    public interface IStepProgressor
    {
        int MinRange { get; set; }
        int MaxRange { get; set; }
        int StepValue { get; set; }
        string Message { get; set; }
        void Step();
        void Show();
        void Hide();
    }

    public interface IXMLSerialize
    {
        void Serialize(IXMLSerializeData data);
        void Deserialize(IXMLSerializeData data);
    }

    public interface IXMLSerializeData
    {
    }

    public interface IObjectCopy
    {
        object Copy(object pInObject);
    }

    public interface IFileName
    {
        string Path { get; set; }
    }

    public interface IFileNames
    {
        void Add(string FileName);
        string Next();
        void Reset();
        bool IsDirectory();
        void Remove();
    }

    public class ArrayClass : IArray
    {
        private readonly List<object> _items = new List<object>();
        public virtual int Count { get { return _items.Count; } }
        public virtual object get_Element(int index) { return _items[index]; }
        public virtual void Add(object unk) { _items.Add(unk); }
        public virtual void RemoveAll() { _items.Clear(); }
    }

    /// <summary>
    /// Properties in the order they were first set; names are matched case-insensitively.
    /// </summary>
    public class PropertySetClass : IPropertySet
    {
        private readonly List<string> _names = new List<string>();
        private readonly List<object> _values = new List<object>();

        private int IndexOf(string name)
        {
            return _names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        public virtual int Count { get { return _names.Count; } }

        public virtual object GetProperty(string Name)
        {
            int i = IndexOf(Name);
            if (i < 0)
                throw new ArgumentException("The property set has no property " + Name);
            return _values[i];
        }

        public virtual void SetProperty(string Name, object Value)
        {
            int i = IndexOf(Name);
            if (i < 0)
            {
                _names.Add(Name);
                _values.Add(Value);
            }
            else
                _values[i] = Value;
        }

        /// <summary>
        /// Gives a string[] of names and an object[] of values.
        /// </summary>
        public virtual void GetAllProperties(out object names, out object values)
        {
            names = _names.ToArray();
            values = _values.ToArray();
        }
    }

    /// <summary>
    /// Keeps the XML document as text.
    /// </summary>
    public class XmlPropertySetClass : PropertySetClass, IXmlPropertySet2
    {
        private string _xml;
        /// <summary>
        /// The propertyPath argument is ignored here and the whole stored text comes back, whereas
        /// the ArcObjects class returns the XML for the part the path selects.
        /// </summary>
        public virtual string GetXml(string propertyPath) { return _xml; }
        public virtual void SetXml(string xml) { _xml = xml; }
        public virtual void InitGeneric(string rootElement) { _xml = "<" + rootElement + "/>"; }
        public virtual void SaveAsFile(string xslPath, string xslParams, bool saveAsXML, ref string FileName) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Value is kept as given: a GUID string in braces or a ProgID.
    /// </summary>
    public class UID : IUID
    {
        public virtual object Value { get; set; }
        public virtual int SubType { get; set; }
        public override string ToString() { return Convert.ToString(Value); }
    }

    public class UIDClass : UID
    {
    }

    public class _ULARGE_INTEGER
    {

    }

    /// <summary>
    /// A shallow copy: the copy shares the objects the original refers to.
    /// </summary>
    public class ObjectCopyClass : IObjectCopy
    {
        public virtual object Copy(object pInObject)
        {
            // Unlike the ArcObjects ObjectCopy, which writes an object through its persistence
            // interfaces and reads it back to give a deep copy, this stub only clones the object's
            // fields with MemberwiseClone, and it needs no IPersistStream support on the object.
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pInObject, null);
        }
    }

    public class FileNameClass : IFileName, IName
    {
        public virtual string Path { get; set; }
        public virtual object Open() { throw new NotImplementedException(); }
        public virtual string NameString { get; set; }
    }

    /// <summary>
    /// Next gives null after the last name; IsDirectory and Remove act on the name Next gave last.
    /// </summary>
    public class FileNamesClass : IFileNames
    {
        private readonly List<string> _names = new List<string>();
        private int _next;
        public virtual void Add(string FileName) { _names.Add(FileName); }
        public virtual string Next() { return _next < _names.Count ? _names[_next++] : null; }
        public virtual void Reset() { _next = 0; }
        public virtual bool IsDirectory() { return _next > 0 && Directory.Exists(_names[_next - 1]); }

        public virtual void Remove()
        {
            if (_next > 0)
                _names.RemoveAt(--_next);
        }
    }
}

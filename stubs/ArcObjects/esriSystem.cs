// Stand-in for the host's ESRI.ArcGIS.esriSystem namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;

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
        void Assign(IClone src);
        bool IsEqual(IClone other);
        bool IsIdentical(IClone other);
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
        void ShowProgressBar(string Message, int min, int max, int Step, bool onePanel);
        void StepProgressBar();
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
        public virtual int Count { get; set; }
        public virtual object get_Element(int index) { throw new NotImplementedException(); }
        public virtual void Add(object unk) { throw new NotImplementedException(); }
        public virtual void RemoveAll() { throw new NotImplementedException(); }
    }

    public class PropertySetClass : IPropertySet
    {
        public virtual int Count { get; set; }
        public virtual object GetProperty(string Name) { throw new NotImplementedException(); }
        public virtual void SetProperty(string Name, object Value) { throw new NotImplementedException(); }
        public virtual void GetAllProperties(out object names, out object values) { throw new NotImplementedException(); }
    }

    public class XmlPropertySetClass : IXmlPropertySet2, IPropertySet
    {
        public virtual string GetXml(string propertyPath) { throw new NotImplementedException(); }
        public virtual void SetXml(string xml) { throw new NotImplementedException(); }
        public virtual void InitGeneric(string rootElement) { throw new NotImplementedException(); }
        public virtual void SaveAsFile(string xslPath, string xslParams, bool saveAsXML, ref string FileName) { throw new NotImplementedException(); }
        public virtual int Count { get; set; }
        public virtual object GetProperty(string Name) { throw new NotImplementedException(); }
        public virtual void SetProperty(string Name, object Value) { throw new NotImplementedException(); }
        public virtual void GetAllProperties(out object names, out object values) { throw new NotImplementedException(); }
    }

    public class UID : IUID
    {
        public virtual object Value { get; set; }
        public virtual int SubType { get; set; }
    }

    public class UIDClass : UID
    {
    }

    public class _ULARGE_INTEGER
    {

    }

    public class ObjectCopyClass : IObjectCopy
    {
        public virtual object Copy(object pInObject) { throw new NotImplementedException(); }
    }

    public class FileNameClass : IFileName, IName
    {
        public virtual string Path { get; set; }
        public virtual object Open() { throw new NotImplementedException(); }
        public virtual string NameString { get; set; }
    }

    public class FileNamesClass : IFileNames
    {
        public virtual void Add(string FileName) { throw new NotImplementedException(); }
        public virtual string Next() { throw new NotImplementedException(); }
        public virtual void Reset() { throw new NotImplementedException(); }
        public virtual bool IsDirectory() { throw new NotImplementedException(); }
        public virtual void Remove() { throw new NotImplementedException(); }
    }
}

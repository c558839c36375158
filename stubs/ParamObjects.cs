// Stand-in for the ParamObj, ParamProperties and RobsonDefines libraries: the "quant" result object model
// (a SpectrumResults of named groups of result items), saved to and loaded from XML under a PARAM element:
//   <PARAM Name=".." MethodName=".." MethodType=".."><GROUP Name=".." DisplayName=".."><ITEM Name=".." DisplayName=".."
//   ResultType=".." Type="double">1.5</ITEM></GROUP></PARAM>   (Type="double" marks a number; other values are text)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RobsonDefines;

namespace RobsonDefines
{
    public interface IReportable
    {
        IEnumerable<IReportable> SubComponents { get; }
        int GetReportParamCount();
        Type GetReportParamType(int index);
        string GetReportParamName(int index);
        object GetReportParamValue(int index);
    }
}

namespace ParamObj
{
    public abstract class ParamObject
    {
        public XmlElement SaveObject(XmlDocument document)
        {
            XmlElement element = document.CreateElement("PARAM");
            SaveContent(document, element);
            return element;
        }

        public void LoadObject(XmlElement element)
        {
            LoadContent(element);
        }

        protected abstract void SaveContent(XmlDocument document, XmlElement element);

        protected abstract void LoadContent(XmlElement element);
    }
}

namespace ParamProperties
{
    public class SpectrumResults : ParamObj.ParamObject, IReportable
    {
        private readonly List<ResultGroup> groups = new List<ResultGroup>();
        private string name;
        private string methodName;
        private string methodType;

        public SpectrumResults()
            : this(string.Empty, string.Empty, string.Empty)
        {
        }

        public SpectrumResults(string name, string methodName, string methodType)
        {
            this.name = name;
            this.methodName = methodName;
            this.methodType = methodType;
        }

        public IEnumerable<IReportable> SubComponents => groups;

        public int GetReportParamCount()
        {
            return 0;
        }

        public Type GetReportParamType(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public string GetReportParamName(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public object GetReportParamValue(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public IReportable GetResultGroup(string groupName)
        {
            return groups.FirstOrDefault(group => group.Name == groupName);
        }

        public IReportable AddNewGroup(string groupName, string displayName)
        {
            var group = new ResultGroup(groupName, displayName);
            groups.Add(group);
            return group;
        }

        public void AddItemToGroup(IReportable group, string itemName, string displayName, string resultType, object value, int index)
        {
            ((ResultGroup)group).Items.Add(new QuantResultElement(itemName, displayName, resultType, value));
        }

        protected override void SaveContent(XmlDocument document, XmlElement element)
        {
            element.SetAttribute("Name", name);
            element.SetAttribute("MethodName", methodName);
            element.SetAttribute("MethodType", methodType);
            foreach (ResultGroup group in groups)
            {
                XmlElement groupElement = document.CreateElement("GROUP");
                groupElement.SetAttribute("Name", group.Name);
                groupElement.SetAttribute("DisplayName", group.DisplayName);
                foreach (QuantResultElement item in group.Items)
                {
                    XmlElement itemElement = document.CreateElement("ITEM");
                    itemElement.SetAttribute("Name", item.Name);
                    itemElement.SetAttribute("DisplayName", item.DisplayName);
                    itemElement.SetAttribute("ResultType", item.ResultType);
                    if (item.Value is double number)
                    {
                        itemElement.SetAttribute("Type", "double");
                        itemElement.InnerText = number.ToString("R", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        itemElement.InnerText = Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                    }
                    groupElement.AppendChild(itemElement);
                }
                element.AppendChild(groupElement);
            }
        }

        protected override void LoadContent(XmlElement element)
        {
            name = element.GetAttribute("Name");
            methodName = element.GetAttribute("MethodName");
            methodType = element.GetAttribute("MethodType");
            groups.Clear();
            foreach (XmlElement groupElement in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "GROUP"))
            {
                var group = new ResultGroup(groupElement.GetAttribute("Name"), groupElement.GetAttribute("DisplayName"));
                foreach (XmlElement itemElement in groupElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "ITEM"))
                {
                    object value = itemElement.GetAttribute("Type") == "double"
                        ? double.Parse(itemElement.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture)
                        : (object)itemElement.InnerText;
                    group.Items.Add(new QuantResultElement(itemElement.GetAttribute("Name"), itemElement.GetAttribute("DisplayName"),
                        itemElement.GetAttribute("ResultType"), value));
                }
                groups.Add(group);
            }
        }

        private sealed class ResultGroup : IReportable
        {
            public ResultGroup(string name, string displayName)
            {
                Name = name;
                DisplayName = displayName;
            }

            public string Name { get; }

            public string DisplayName { get; }

            public List<QuantResultElement> Items { get; } = new List<QuantResultElement>();

            public IEnumerable<IReportable> SubComponents => Items;

            public int GetReportParamCount()
            {
                return 0;
            }

            public Type GetReportParamType(int index)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            public string GetReportParamName(int index)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            public object GetReportParamValue(int index)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public class QuantResultElement : IReportable
    {
        internal QuantResultElement(string name, string displayName, string resultType, object value)
        {
            Name = name;
            DisplayName = displayName;
            ResultType = resultType;
            Value = value;
        }

        public string ResultType { get; }

        public object Value { get; }

        internal string Name { get; }

        internal string DisplayName { get; }

        public IEnumerable<IReportable> SubComponents => Enumerable.Empty<IReportable>();

        public int GetReportParamCount()
        {
            return 1;
        }

        public Type GetReportParamType(int index)
        {
            return Value?.GetType() ?? typeof(string);
        }

        public string GetReportParamName(int index)
        {
            return Name;
        }

        public object GetReportParamValue(int index)
        {
            return Value;
        }
    }
}

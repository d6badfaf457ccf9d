// Stand-in for the maker's test sequencer (Sequencer.Data): test items and the parsers of the
// sequence and control files.
//   Sequence file:  <Sequence><Item Name="..." Class="TestClassName"><Setting Name="Min" Value="1"/></Item>...</Sequence>
//   Control file:   <SequenceControl><ControlTests><Item .../></ControlTests><CustomerTests>...</CustomerTests></SequenceControl>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Sequencer.Data.Interface;
using Sequencer.Enums;

namespace Sequencer.Data.Interface
{
    public interface ITestItems
    {
        List<TestItem> Items { get; }
    }

    public interface IXmlHelper
    {
        XElement Load(string fileName);
        string Attribute(XElement element, string name);
    }

    public interface ITestXmlParser
    {
        TestItem Parse(XElement item);
    }

    public interface ISequenceXmlParser
    {
        TestItems Parse(string fileName);
        TestItems Parse(XElement sequence);
    }

    public interface ISequenceControlXmlParser
    {
        Dictionary<SequenceType, ITestItems> Parse(string fileName);
    }

    public interface ITestParameterContentLoader
    {
        void Load(ITestItems testItems);
    }
}

namespace Sequencer.Data
{
    public class TestClass
    {
        public TestClass(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TestItem
    {
        public TestItem(string itemName, TestClass testClass, XElement parameterContent)
        {
            ItemName = itemName;
            Class = testClass;
            ParameterContent = parameterContent;
        }

        public string ItemName { get; }
        public TestClass Class { get; }
        /// <summary>
        /// The item's element as read; TestParameterContentLoader turns it into Settings.
        /// </summary>
        public XElement ParameterContent { get; }
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class TestItems : ITestItems
    {
        public List<TestItem> Items { get; } = new List<TestItem>();
    }

    public class XmlHelper : IXmlHelper
    {
        /// <summary>
        /// Throws FileNotFoundException for a missing file and XmlException for bad XML.
        /// </summary>
        public XElement Load(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException($"Sequence file {fileName} was not found.", fileName);

            return XDocument.Load(fileName).Root;
        }

        /// <summary>
        /// The attribute's trimmed text, or null when it is missing or blank.
        /// </summary>
        public string Attribute(XElement element, string name)
        {
            var value = ((string)element.Attribute(name))?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public class TestXmlParser : ITestXmlParser
    {
        private readonly IXmlHelper _xmlHelper;

        public TestXmlParser(IXmlHelper xmlHelper)
        {
            _xmlHelper = xmlHelper;
        }

        public TestItem Parse(XElement item)
        {
            var name = _xmlHelper.Attribute(item, "Name");
            var className = _xmlHelper.Attribute(item, "Class");
            if (className == null)
                throw new InvalidOperationException($"The test item '{name}' names no test class.");

            return new TestItem(name ?? className, new TestClass(className), item);
        }
    }

    public class SequenceXmlParser : ISequenceXmlParser
    {
        private readonly IXmlHelper _xmlHelper;
        private readonly ITestXmlParser _testXmlParser;

        public SequenceXmlParser(IXmlHelper xmlHelper, ITestXmlParser testXmlParser)
        {
            _xmlHelper = xmlHelper;
            _testXmlParser = testXmlParser;
        }

        public TestItems Parse(string fileName)
        {
            return Parse(_xmlHelper.Load(fileName));
        }

        public TestItems Parse(XElement sequence)
        {
            var testItems = new TestItems();
            testItems.Items.AddRange(sequence.Elements("Item").Select(_testXmlParser.Parse));
            return testItems;
        }
    }

    public class SequenceControlXmlParser : ISequenceControlXmlParser
    {
        private readonly IXmlHelper _xmlHelper;
        private readonly ISequenceXmlParser _sequenceXmlParser;

        public SequenceControlXmlParser(IXmlHelper xmlHelper, ISequenceXmlParser sequenceXmlParser)
        {
            _xmlHelper = xmlHelper;
            _sequenceXmlParser = sequenceXmlParser;
        }

        /// <summary>
        /// Each child named after a SequenceType gives that part's items.
        /// </summary>
        public Dictionary<SequenceType, ITestItems> Parse(string fileName)
        {
            var result = new Dictionary<SequenceType, ITestItems>();
            foreach (var part in _xmlHelper.Load(fileName).Elements())
            {
                if (Enum.TryParse(part.Name.LocalName, out SequenceType type))
                {
                    result[type] = _sequenceXmlParser.Parse(part);
                }
            }

            return result;
        }
    }

    public class TestParameterContentLoader : ITestParameterContentLoader
    {
        /// <summary>
        /// Fills each item's Settings from its Setting elements (Name and Value).
        /// </summary>
        public void Load(ITestItems testItems)
        {
            foreach (var item in testItems.Items)
            {
                foreach (var setting in item.ParameterContent.Elements("Setting"))
                {
                    item.Settings[(string)setting.Attribute("Name")] = (string)setting.Attribute("Value");
                }
            }
        }
    }
}

/*
 * Describes an import mapping for XML serialization: StructuredImportEntity holds file settings
 * and audit fields, all as text, plus a list of MappingLineEntity rows, each linking a source
 * column to a destination property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalleDor
{
    public class StructuredImportEntity
    {
        /// <summary>
        /// A new instance, and one deserialized without mapping lines, gets an empty list rather
        /// than null.
        /// </summary>
        public StructuredImportEntity()
        {
            MappingLines = new List<MappingLineEntity>();
        }

        #region header
        /// <summary>
        /// EntityGuid is serialized as an attribute, the other public properties as child elements;
        /// every value stays a string, so converting flags, numbers and dates is left to callers.
        /// </summary>
        [XmlAttribute("EntityGuid")]
        public string EntityGuid { get; set; }
        public string FileEncoding { get; set; }
        public string FileFormat { get; set; }
        public string StandardSeparator { get; set; }
        public string Separator { get; set; }
        public string StandardRecordSeparator { get; set; }
        public string RecordSeparator { get; set; }
        public string StartLine { get; set; }
        public string FirstRecordAsHeader { get; set; }
        public string StandardDelimiter { get; set; }
        public string Delimiter { get; set; }
        public string Markers { get; set; }
        public string DateFormat { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedUser { get; set; }
        public string ModifiedDate { get; set; }
        public string ModifiedUser { get; set; }
        #endregion header

        public List<MappingLineEntity> MappingLines { get; set; }
    }

    public class MappingLineEntity
    {
        public string DestinationProperty { get; set; }
        public string SourceColumn { get; set; }
        public string Enabled { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedUser { get; set; }
        public string ModifiedDate { get; set; }
        public string ModifiedUser { get; set; }
    }
}

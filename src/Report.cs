using System;
using System.Collections.Generic;

namespace ReportGenerator
{
    // Main object, represents the entire report
    public class Report
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// Path relative to the assembly directory; the file is read and embedded as an SVG data
        /// URI, and paths outside that directory are rejected.
        /// </summary>
        public string DeviceImageUrl { get; set; }
        public string DeviceImage { get; set; }
        /// <summary>
        /// Sections whose groups all lack properties are hidden by the CheckChildren helper.
        /// </summary>
        public List<Section> Sections { get; set; }
        public string HeaderTitle { get; set; }
        /// <summary>
        /// Text placed before today's date in the header, formatted as dd/MM/yyyy.
        /// </summary>
        public string HeaderDate { get; set; }

    }

    // Object representing a section in the report
    public class Section
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public List<SectionGroup> SectionGroups { get; set; }
    }

    // Object representing a sub-section (group) in the report
    public class SectionGroup
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public List<DeviceProperty> DeviceProperties { get; set; }
    }

    // Object representing a device property (characteristic) in the report
    public class DeviceProperty
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
    }
}

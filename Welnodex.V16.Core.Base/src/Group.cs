/*
 * Represents a named group of timers stored as a list of timer Guids, and converts it to and from
 * an XML string. ToXml and FromXml use the same XmlConsts element names, so a group written by one
 * is read back by the other. Each new instance gets a fresh GroupId, which FromXml overwrites with
 * the stored one.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base
{
    public class Group : IGroup
    {
        /// <summary>
        /// Leaves Name null; ToXml writes a null name as an empty element, which FromXml reads back
        /// as "".
        /// </summary>
        public Group() : this(null)
        {
        }

        public Group(string name)
        {
            Name = name;
            GroupId = Guid.NewGuid();
            TimerList = new ObservableCollection<Guid>();
        }

        public string Name { get; set; }

        public Guid GroupId { get; set; }

        public ObservableCollection<Guid> TimerList { get; set; }

        public string ToXml()
        {
            XElement xElement = new XElement(XmlConsts.GROUP_PROPERTY);

            xElement.Add(new XElement(XmlConsts.GROUP_PARAMETER_ID, GroupId));
            xElement.Add(new XElement(XmlConsts.TIMER_PARAMETER_NAME, Name));

            XElement timers = new XElement(XmlConsts.TIMER_PROPERTY);

            // Throws if TimerList has been set to null.
            foreach (Guid timerId in TimerList)
            {
                timers.Add(new XElement(XmlConsts.TIMER_PARAMETER_ID, timerId));
            }

            xElement.Add(timers);

            return xElement.ToString();
        }

        public void FromXml(string xmlContent)
        {
            XDocument xDocument = XDocument.Parse(xmlContent);

            // A missing id element gives Guid.Empty and a missing name gives ""; a malformed Guid
            // or malformed XML throws.
            XElement groupIdElement = xDocument.Root?.Element(XmlConsts.GROUP_PARAMETER_ID);
            GroupId = groupIdElement != null ? Guid.Parse(groupIdElement.Value) : default(Guid);
            Name = xDocument.Root?.Element(XmlConsts.TIMER_PARAMETER_NAME)?.Value ?? "";

            var timers = xDocument.Root?.Element(XmlConsts.TIMER_PROPERTY)?.Elements(XmlConsts.TIMER_PARAMETER_ID);

            // The list is replaced before the early return, so previous timer ids are dropped even
            // when the XML has no timer container.
            TimerList = new ObservableCollection<Guid>();

            if (timers == null) return;

            foreach (XElement timerId in timers)
            {
                TimerList.Add(Guid.Parse(timerId.Value));
            }
        }

        /// <summary>
        /// The clone gets a new GroupId and its own copy of the TimerList, so changes to the
        /// clone's list do not appear in the source.
        /// </summary>
        public IGroup Clone()
        {
            // Group() assigns a fresh Guid, which is where the clone's new GroupId comes from; a
            // null source list stays null.
            var clone = new Group();

            clone.Name = Name;
            clone.TimerList = TimerList != null ? new ObservableCollection<Guid>(TimerList) : null;

            return clone;
        }
    }
}

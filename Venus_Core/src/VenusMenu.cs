/*
 * Data contract for a menu entry with its id, name, visibility flag and list of SubItem entries;
 * MenuItem stays null unless it is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Venus_Core
{
	[DataContract]
	public class VenusMenu
	{
		[DataMember(Name = "Id")]
		public string Id { get; set; }
		[DataMember(Name = "Name")]
		public string Name { get; set; }
		[DataMember(Name = "MenuItem")]
		public List<SubItem> MenuItem { get; set; }
		[DataMember(Name = "IsShow")]
		public bool IsShow { get; set; }

	}
}

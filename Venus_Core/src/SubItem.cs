using System.Runtime.Serialization;

namespace Venus_Core
{
	/// <summary>
	/// One entry of a VenusMenu's MenuItem list, read from the same menu data as its parent.
	/// </summary>
	[DataContract]
	public class SubItem
	{
		[DataMember(Name = "Id")]
		public string Id { get; set; }
		[DataMember(Name = "Name")]
		public string Name { get; set; }
		[DataMember(Name = "IsShow")]
		public bool IsShow { get; set; }
	}
}

/*
 * Maps an Error element in no namespace for DataContractSerializer. It reads the members in the
 * sequence their Order values set, and none is marked required, so an absent element leaves its
 * field null.
 */
using System.Runtime.Serialization;
using CloudStorageService;
using System.Xml.Serialization;

namespace CloudStorageService.AmazonS3
{
    [DataContract(Namespace = "", Name = "Error")]
	internal class Error
	{
		#region Properties
		[DataMember(Name = "Code", Order = 0)]
		public string code;
		[DataMember(Name = "Message", Order = 1)]
		public string message;
		[DataMember(Name = "Key", Order = 2)]
		public string key;
		/// <summary>
		/// The gap after 2 only affects the sequence: 5, 6 and 7 still come after Key.
		/// </summary>
		[DataMember(Name="RequestTime",Order=5)]
		public string requestTime;
		[DataMember(Name="ServerTime",Order=6)]
		public string serverTime;
		[DataMember(Name = "Endpoint", Order = 7)]
		public string Endpoint;
		#endregion
	}
}

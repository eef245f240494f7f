/*
 * Client of the campaign SOAP service at http://APIURL/services/LWC (basicHttpBinding, wrapped
 * document/literal messages, data contracts in the service's namespace). The default endpoint is
 * the "LWC" client endpoint in App.config.
 */
using System.ServiceModel;
using System.Runtime.Serialization;

namespace PURLGenerator.LWC
{
	/// <summary>
	/// Only the fields marked DataMember are serialized, under their field names, in the namespace
	/// that LWCService.Namespace holds; the same holds for every data contract below.
	/// </summary>
	[DataContract(Namespace = LWCService.Namespace)]
	public class Credential
	{
		[DataMember]
		public string user;
		[DataMember]
		public string password;
	}

	[DataContract(Namespace = LWCService.Namespace)]
	public class InsertResult
	{
		[DataMember]
		public string outputLocation;
	}

	[DataContract(Namespace = LWCService.Namespace)]
	public class CampaignList
	{
		[DataMember]
		public uint listID;
		[DataMember]
		public string listName;
	}

	/// <summary>
	/// The array sits inside a data element, which matches the getListsResult, data, CampaignList
	/// nesting that the local campaign server writes.
	/// </summary>
	[DataContract(Namespace = LWCService.Namespace)]
	public class CampaignLists
	{
		[DataMember]
		public CampaignList[] data;
	}

	[DataContract(Namespace = LWCService.Namespace)]
	public class DeleteResult
	{
		/// <summary>
		/// The local campaign server answers 0 when it has cleared the list and 1 when the campaign
		/// has no list with that ID.
		/// </summary>
		[DataMember]
		public int errorID;
	}

	/// <summary>
	/// ConfigurationName is the contract name that a client endpoint in the configuration file must
	/// carry for this client to find it.
	/// </summary>
	[ServiceContract(Namespace = LWCService.Namespace, ConfigurationName = "LWC.LWCService")]
	public interface ILWCService
	{
		[OperationContract]
		string getVersion();

		[OperationContract]
		InsertResult insertProspects(string apiKey, uint campaignId, string listName, string fileURL, Credential credential, string format, string email);

		[OperationContract]
		CampaignLists getLists(string apiKey, uint campaignId);

		[OperationContract]
		DeleteResult deleteProspects(string apiKey, uint campaignId, uint listID, string email);
	}

	public static class LWCService
	{
		/// <summary>
		/// The local campaign server writes this same string into its replies, so the two must stay
		/// equal or the replies will not match the contracts.
		/// </summary>
		public const string Namespace = "http://services.lwc/";
	}

	public class LWCServiceClient : ClientBase<ILWCService>, ILWCService
	{
		/// <summary>
		/// The parameterless ClientBase constructor takes its endpoint from the application
		/// configuration for this contract.
		/// </summary>
		public LWCServiceClient()
		{
		}

		public string getVersion()
		{
			// Each method passes its arguments straight through Channel, so service faults and
			// transport failures reach the caller as exceptions.
			return Channel.getVersion();
		}

		public InsertResult insertProspects(string apiKey, uint campaignId, string listName, string fileURL, Credential credential, string format, string email)
		{
			return Channel.insertProspects(apiKey, campaignId, listName, fileURL, credential, format, email);
		}

		public CampaignLists getLists(string apiKey, uint campaignId)
		{
			return Channel.getLists(apiKey, campaignId);
		}

		public DeleteResult deleteProspects(string apiKey, uint campaignId, uint listID, string email)
		{
			return Channel.deleteProspects(apiKey, campaignId, listID, email);
		}
	}
}

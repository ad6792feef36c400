/*
 * Holds internal string constants grouped under headings for common, user, account, document,
 * collaborator and app-version data. Most name fields; a few, such as the share states, are values
 * of a field. Several constants share a literal, so equal keys can appear under different names.
 */
namespace TELVATO
{
	internal class TELVATOKey
	{
		/***
		 * Common fields
		 * ======================================
		 */
		public const string CreatedAt = "created_at";
		public const string UpdatedAt = "updated_at";

		/***
		 * User fields
		 * ======================================
		 */
		public const string Email = "email";

		/***
		 * Account fields
		 * ======================================
		 */
		public const string Id = "id";
		/// <summary>
		/// Same literal as DocumentOwnerId, so account and document-owner lookups hit the same key;
		/// changing one does not change the other.
		/// </summary>
		public const string AccountId = "user_id";
		public const string Password = "password";
		public const string Verified = "verified";
		public const string Username = "username";

		/***
		 * Document/Share fields
		 * ======================================
		 */
		public const string DocumentId = "document_id";
		public const string Filename = "filename";
		public const string State = "state";
		/// <summary>
		/// StatePending and StateShared are values of the State field, not keys; the shared state
		/// is spelled "active".
		/// </summary>
		public const string StatePending = "pending";
		public const string StateShared = "active";
		public const string Title = "title";
		public const string SourceFingerPrint = "source_fingerprint";
		public const string DocumentOwnerId = "user_id";
		public const string PublicUrl = "share_url";

		// Upload / Download
		public const string DocumentUploadResources = "upload_resources";
		public const string DocumentDownloadResources = "download_resources";
		public const string ThumbResourceUrl = "thumb";
		public const string DocResourceUrl = "xod";
		public const string XfdfResourceUrl = "xfdf";

		// Share/Collaboration
		public const string EmailNotification = "activity_notification";

		public const string Collaborators = "collaborators";

		public const string Message = "message";

		// Collaborator
		public const string CollaboratorUsername = "author";
		public const string CollaboratorFirstName = "first_name";
		public const string CollaboratorLastName = "last_name";
		public const string CollaboratorUrl = "collaboration_url";
		/// <summary>
		/// Same literal as Id, so collaborator and account identifiers use one key name.
		/// </summary>
		public const string CollaboratorId = "id";
		public const string Permission = "permission";

		// App version
		public const string CurrentVersion = "current";
		public const string MinimumVersion = "minimum";
		public const string DetailsUrl = "details_url";
	}
}

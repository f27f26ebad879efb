namespace DordaVio.CodeLoading
{
	/// <summary>
	/// Enumeration of message ids to be sent to the bootstrap loader.
	/// </summary>
	public enum CodeLoaderMessageId : int
	{
		/// <summary>
		/// Acknowledged.
		/// </summary>
		/// <remarks>
		/// Sent by the host system when the previous network service command 
		/// has been processed, and/or a computer loader is ready to accept a Target Load Code command.
		/// </remarks>
		Ack = 5,
		/// <summary>
		/// Acknowledged with error.
		/// </summary>
		/// <remarks>
		/// Sent by the host system when a network service command has been processed with an error, 
		/// and/or a computer loader is ready to accept a Target Load Code command; followed by a UTF-8 string, 
		/// with length specified by the message's Word Count field, containing a description of the error.
		/// </remarks>
		AckWithErrorString = 6,
		/// <summary>
		/// Requests the target to download new code.
		/// </summary>
		InitiateCodeLoad = 50
	}
}

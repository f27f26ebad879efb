using System;
using System.Runtime.Serialization;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Represents data access errors related to lock timeouts.
	/// </summary>
	[Serializable]
	public class LockTimeoutDataAccessException : DataAccessException {
		/// <summary>
		/// Initializes a new instance of the <see cref="LockTimeoutDataAccessException"/> class.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes")]
		protected LockTimeoutDataAccessException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LockTimeoutDataAccessException"/> class.
		/// </summary>
		public LockTimeoutDataAccessException(string message, Exception innerException) : base(message, innerException) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LockTimeoutDataAccessException"/> class.
		/// </summary>
		public LockTimeoutDataAccessException(string message, int hResult) : base(message, hResult) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LockTimeoutDataAccessException"/> class.
		/// </summary>
		public LockTimeoutDataAccessException(string message) : base(message) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LockTimeoutDataAccessException"/> class.
		/// </summary>
		public LockTimeoutDataAccessException() : base() {
		}

		/// <summary>
		/// Only forwards to the base; this type adds no fields of its own to serialize.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
		}
	}

}

using System;
using System.Runtime.Serialization;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Represents data access errors related to corrupt offload files.
	/// </summary>
	[Serializable]
	public class CorruptOffloadDataAccessException : DataAccessException {
		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptOffloadDataAccessException"/> class.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes")]
		protected CorruptOffloadDataAccessException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptOffloadDataAccessException(string message, Exception innerException) : base(message, innerException) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptOffloadDataAccessException(string message, int hResult) : base(message, hResult) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptOffloadDataAccessException() : base() {
		}

		/// <summary>
		/// Only forwards to the base; the derived channel exception adds its time fields on top of
		/// this.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
		}
	}
}

/*
 * Carries error records and wraps a list of them as a request payload; each new ErrorLog gets a
 * 32-hex-digit Guid id without hyphens and the current UTC day of year (1 to 366).
 */
using System;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Data.Models
{
	public sealed class ErrorLog
	{
		public ErrorLog()
		{
			Id = Guid.NewGuid().ToString("N");
			DayOfYear = DateTime.UtcNow.DayOfYear;
		}

		public string Id { get; set; }
		public decimal KServerGuid { get; set; }
		public long UnixTimeStampSeconds { get; set; }
		public string Level { get; set; }
		public string Caller { get; set; }
		public int LineNumber { get; set; }
		public int DayOfYear { get; set; }
	}

	public sealed class AddErrorRequestPayload
	{
		public AddErrorRequestPayload(IList<ErrorLog> errorLogs)
		{
			ErrorLogs = errorLogs;
		}
		public IList<ErrorLog> ErrorLogs { get; private set; }
	}
}

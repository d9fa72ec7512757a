/*
 * Stand-in for TELTATRO.Common (the maker's shared library, not served by any registry): error and
 * system logging to the console, small string and collection extensions, and the exception that
 * carries a message meant for the user.
 */
using System.Collections;
using System.Net.Mail;
using Newtonsoft.Json;

namespace TELTATRO.Common.Logging
{
	public sealed class LogMetaData
	{
		public string? TenantCode { get; private init; }
		public Guid? AggregateID { get; private init; }
		public IReadOnlyList<string?> Tags { get; private init; } = Array.Empty<string?>();

		public static LogMetaData Create(string? tenantCode, Guid? aggregateID = null, IEnumerable<string?>? tags = null)
			=> new() { TenantCode = tenantCode, AggregateID = aggregateID, Tags = tags?.ToList() ?? new List<string?>() };

		public override string ToString() => $"[{TenantCode}{(AggregateID == null ? "" : " " + AggregateID)}{string.Concat(Tags.Select(q => " " + q))}]";
	}

	public interface IErrorLogger
	{
		void AddToSystemLog(string message, LogMetaData? metaData = null);
		void AddToErrorLog(Exception exception, LogMetaData? metaData = null);
	}

	public sealed class ConsoleErrorLogger : IErrorLogger
	{
		public void AddToSystemLog(string message, LogMetaData? metaData = null)
			=> Console.WriteLine($"{DateTime.UtcNow:O} {metaData} {message}");

		public void AddToErrorLog(Exception exception, LogMetaData? metaData = null)
			=> Console.Error.WriteLine($"{DateTime.UtcNow:O} ERROR {metaData} {exception}");
	}
}

namespace TELTATRO.Common.OtherExtensions
{
	public static class OtherExtensions
	{
		public static string ToCsv(this IEnumerable<string?> values) => string.Join(",", values);

		public static string ToJson(this object? value) => JsonConvert.SerializeObject(value);

		public static bool IsValidEmail(this string? email)
			=> !string.IsNullOrWhiteSpace(email) && MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim() && address.Host.Contains('.');
	}
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
	public class SimpleFriendlyException : Exception
	{
		/// <summary>
		/// The text that may be shown to the user, where Message is for the logs.
		/// </summary>
		public string FriendlyMessage { get; }

		public SimpleFriendlyException(string message, string friendlyMessage, Exception? innerException = null, IDictionary? exceptionDebuggingInfoDictionary = null)
			: base(message, innerException)
		{
			FriendlyMessage = friendlyMessage;
			if (exceptionDebuggingInfoDictionary != null)
			{
				foreach (DictionaryEntry entry in exceptionDebuggingInfoDictionary)
				{
					Data[entry.Key] = entry.Value?.ToString();
				}
			}
		}
	}
}

namespace TELTATRO.DataGenerator.Core.Generators
{
	/// <summary>
	/// Stand-in for TELTATRO.DataGenerator.Core: random strings of decimal digits.
	/// </summary>
	public sealed class NumericStringGenerator
	{
		private readonly int _length;

		public NumericStringGenerator(int length)
		{
			_length = length;
		}

		public string GetNext() => string.Concat(Enumerable.Range(0, _length).Select(_ => (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10))));
	}
}

/*
 * Stand-in for TELTATRO.Messaging.Core (the maker's messaging library) and for the Communication
 * service behind it, neither served by any registry: sagas of e-mail tasks, and an outbox publisher
 * that writes each enqueued saga as one JSON file into a folder instead of sending it on a bus.
 */
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Parameters;

namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
	public enum KnownService
	{
		Communication
	}
}

namespace TELTATRO.Messaging.Core.ServiceBus
{
	public sealed class EnqueueResult
	{
		public string Message { get; init; } = "";
	}

	public interface IServiceBusPublisher<T>
	{
		Task<EnqueueResult> EnqueueMessage(T message, TypeNameHandling typeNameHandling = TypeNameHandling.None);
	}

	public interface IServiceBusPublisherFactory<T>
	{
		IServiceBusPublisher<T> CreateMessagePublisher(KnownService service);
	}

	/// <summary>
	/// Writes every enqueued saga as one JSON file into the outbox folder.
	/// </summary>
	public sealed class OutboxPublisherFactory : IServiceBusPublisherFactory<Saga>, IServiceBusPublisher<Saga>
	{
		private readonly string _folder;

		public OutboxPublisherFactory(string folder)
		{
			_folder = folder;
		}

		public IServiceBusPublisher<Saga> CreateMessagePublisher(KnownService service) => this;

		public async Task<EnqueueResult> EnqueueMessage(Saga message, TypeNameHandling typeNameHandling = TypeNameHandling.None)
		{
			Directory.CreateDirectory(_folder);
			var path = Path.Combine(_folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{message.Name}-{Guid.NewGuid():N}.json");
			await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(message, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = typeNameHandling }));
			return new EnqueueResult { Message = $"Queued to outbox file {Path.GetFileName(path)}" };
		}
	}
}

namespace TELTATRO.Messaging.Core.Workflow
{
	public sealed class Saga
	{
		public string Name { get; init; } = "";
		public string? TenantCode { get; init; }
		public List<object> Tasks { get; } = new();
	}

	public sealed class SagaBuilder
	{
		private Saga _saga = new();

		public SagaBuilder CreateSaga(string name, string? tenantCode)
		{
			_saga = new Saga { Name = name, TenantCode = tenantCode };
			return this;
		}

		public SagaBuilder CommunicationServiceTasks() => this;

		public SagaBuilder AddSendEmailTask(EmailTaskParameters parameters)
		{
			_saga.Tasks.Add(parameters);
			return this;
		}

		public Saga Build() => _saga;
	}
}

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
	public enum EmailTaskAttachmentRepresentationType
	{
		Embedded,
		NonEmbedded
	}

	public sealed class EmailTaskAttachment
	{
		public string? Attachment { get; set; }
		public string? AttachmentContentType { get; set; }
		public string? AttachmentFileName { get; set; }
		public EmailTaskAttachmentRepresentationType AttachmentRepresentationType { get; set; }
	}

	public sealed class EmailTaskParameters
	{
		public string? TaskName { get; init; }
		public string? TenantCode { get; init; }
		public string? TemplateName { get; init; }
		public string? RecipientsCSV { get; init; }
		public string? Subject { get; init; }
		public string? Content { get; init; }
		public string? CcCSV { get; init; }
		public string? ReplyToName { get; init; }
		public string? ReplyToAddress { get; init; }
		public string? FromName { get; init; }
		public string? FromEmailAddress { get; init; }
		public string? EmailServerUsername { get; init; }
		public string? EmailServerPassword { get; init; }
		[JsonIgnore]
		public string? EncryptionKey { get; init; }
		public EmailTaskAttachment[]? Attachments { get; init; }

		public static EmailTaskParameters Create(string taskName, string? tenantCode, string? templateName, string recipientsCSV, string subject, string content,
			string? ccCSV, string replyToName, string replyToAddress, string? fromName, string? fromEmailAddress,
			string? emailServerUsername, string? emailServerPassword, string encryptionKey, EmailTaskAttachment[]? attachments)
			=> new()
			{
				TaskName = taskName, TenantCode = tenantCode, TemplateName = templateName, RecipientsCSV = recipientsCSV, Subject = subject, Content = content,
				CcCSV = ccCSV, ReplyToName = replyToName, ReplyToAddress = replyToAddress, FromName = fromName, FromEmailAddress = fromEmailAddress,
				EmailServerUsername = emailServerUsername, EmailServerPassword = emailServerPassword, EncryptionKey = encryptionKey, Attachments = attachments
			};
	}
}

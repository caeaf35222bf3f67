/*
 * Pins down, in memory and with no server, the contracts other services depend on. These cover
 * stream, consumer-group and cache-key naming, and which streams count as persistent work queues
 * or broadcasts. They also cover how ByteArrayJsonConverter reads and writes byte arrays, and that
 * DTOs keep camelCase names and string enums under both Newtonsoft.Json and System.Text.Json. The
 * last tests check how SyncReadinessFlags decides a call can sync and how CallSyncState turns into
 * the request message.
 */
using CYVITIX.Services.Messaging.Constants;
using CYVITIX.Services.Messaging.Dtos;
using CYVITIX.Services.Messaging.Enums;
using CYVITIX.Services.Messaging.Models.PublishStream.SfSync;
using CYVITIX.Services.Messaging.Services;
using Newtonsoft.Json;

namespace CYVITIX.Services.Messaging.Tests;

public class NamingAndJsonTests
{
    [Fact]
    public void StreamAndKeyNames_FollowTheSharedVocabulary()
    {
        // Per-call streams and consumer groups share one "prefix:value" scheme, so "c1" as a call
        // id and "svc" as a service name both land after the same audio or transcript prefix.
        Assert.Equal("audio:c1", StreamNames.GetAudioStreamName("c1"));
        Assert.Equal("transcript:c1", StreamNames.GetTranscriptStreamName("c1"));
        Assert.Equal("audio:svc", StreamNames.GetAudioConsumerGroup("svc"));
        Assert.Equal("transcript:svc", StreamNames.GetTranscriptConsumerGroup("svc"));
        // The tenant code is trimmed and lower-cased before it enters the key, so "  AcMe " and
        // "acme" share one cache entry.
        Assert.Equal("integration:routes:acme", IntegrationRouteCacheKeys.ForTenant("  AcMe "));

        // These three integration streams are the persistent work queues; the Redis client tests
        // rely on this to keep them from expiring or being trimmed.
        Assert.All(new[] { "integration-jobs", "integration-business-events", "integration-dlq" },
            name => Assert.True(StreamNames.IsPersistentWorkQueue(name)));
        Assert.False(StreamNames.IsPersistentWorkQueue(StreamNames.CallEventStream));

        // Compared in order, so adding, removing or reordering a broadcast stream breaks this
        // line.
        Assert.Equal(new[] { StreamNames.AudioStream, StreamNames.FinalTranscriptionStream, StreamNames.BookmarksTriggerStream }, BroadcastStreams.All);
        Assert.All(BroadcastStreams.All, name => Assert.True(BroadcastStreams.IsBroadcastStream(name)));
        // The complete-transcription stream must stay outside the broadcast set, although the
        // final-transcription stream is inside it.
        Assert.False(BroadcastStreams.IsBroadcastStream(StreamNames.CompleteTranscriptionStream));
    }

    /// <summary>
    /// Minimal holder that sends one byte[] property through ByteArrayJsonConverter by attribute,
    /// the same way a DTO would use it.
    /// </summary>
    private class Blob
    {
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// One case per JSON token kind. A base64 string ("AQID" gives 1, 2, 3) and a number array are
    /// read, and null and the empty string both give an empty array, not null. A string that is not
    /// valid base64 comes back as its character codes, so "hi!" gives 104, 105, 33.
    /// </summary>
    [Theory]
    [InlineData("{\"Data\":\"AQID\"}", new byte[] { 1, 2, 3 })]
    [InlineData("{\"Data\":[1,2,3]}", new byte[] { 1, 2, 3 })]
    [InlineData("{\"Data\":null}", new byte[0])]
    [InlineData("{\"Data\":\"\"}", new byte[0])]
    [InlineData("{\"Data\":\"hi!\"}", new byte[] { 104, 105, 33 })]
    public void ByteArrayJsonConverter_ReadsEachTokenKind(string json, byte[] expected)
    {
        Assert.Equal(expected, JsonConvert.DeserializeObject<Blob>(json)!.Data);
    }

    [Fact]
    public void ByteArrayJsonConverter_WritesBase64_AndEmptyAsNull()
    {
        // Writing is asymmetric: a non-empty array becomes a base64 string, but the default empty
        // array is written as JSON null, which the reader turns back into an empty array.
        Assert.Equal("{\"Data\":\"AQID\"}", JsonConvert.SerializeObject(new Blob { Data = new byte[] { 1, 2, 3 } }));
        Assert.Equal("{\"Data\":null}", JsonConvert.SerializeObject(new Blob()));
    }

    [Fact]
    public void Dtos_UseCamelCaseNamesAndStringEnums_UnderBothSerializers()
    {
        var tip = new AgentTipsDto { Id = "t1", TipsNote = "note", Type = CoachingTipType.Manual, CreatedAt = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc) };

        // Neither call passes serializer settings, so the camelCase names and the enum-as-name
        // output must come from the DTO types themselves for both libraries to agree.
        foreach (var json in new[] { JsonConvert.SerializeObject(tip), System.Text.Json.JsonSerializer.Serialize(tip) })
        {
            Assert.Contains("\"tipsNote\":\"note\"", json);
            Assert.Contains("\"type\":\"Manual\"", json);
        }
        // Reading is checked too: camelCase input with the enum given by name must bind under
        // either library.
        var fromText = System.Text.Json.JsonSerializer.Deserialize<AgentTipsDto>("{\"tipsNote\":\"n\",\"type\":\"AI\"}")!;
        var fromNewtonsoft = JsonConvert.DeserializeObject<AgentTipsDto>("{\"tipsNote\":\"n\",\"type\":\"AI\"}")!;
        Assert.Equal((CoachingTipType.AI, "n"), (fromText.Type, fromText.TipsNote));
        Assert.Equal((CoachingTipType.AI, "n"), (fromNewtonsoft.Type, fromNewtonsoft.TipsNote));

        // The enum serializes as its quoted name even as a top-level value, not only as a
        // property.
        Assert.Equal("\"CoachingTips\"", JsonConvert.SerializeObject(NotificationType.CoachingTips));
        Assert.Equal("\"CoachingTips\"", System.Text.Json.JsonSerializer.Serialize(NotificationType.CoachingTips));
        // SObjectType must come out as sObjectType and TipType as tipType, each under the
        // serializer tested here.
        Assert.Contains("\"sObjectType\":\"Lead\"", JsonConvert.SerializeObject(new NextStepActionDto { SObjectType = "Lead" }));
        Assert.Contains("\"tipType\":\"AI\"", System.Text.Json.JsonSerializer.Serialize(new CoachingTipDto { TipType = "AI" }));
    }

    [Fact]
    public void SyncReadiness_NeedsTheCallAndEveryApplicableProcess()
    {
        // A fresh instance is not ready, because the call and each process start out incomplete.
        var flags = new SyncReadinessFlags();
        Assert.False(flags.IsReadyForSync);

        flags.SetAllCompleted();
        Assert.True(flags.IsReadyForSync);

        var noDependents = new SyncReadinessFlags();
        // SetNoDependentProcesses stops the processes from being awaited but leaves the call
        // outstanding, so readiness then hinges on IsCallCompleted alone.
        noDependents.SetNoDependentProcesses();
        Assert.False(noDependents.IsReadyForSync);
        noDependents.IsCallCompleted = true;
        Assert.True(noDependents.IsReadyForSync);
    }

    /// <summary>
    /// Run once per process name to show each of the four is handled the same way.
    /// </summary>
    [Theory]
    [InlineData("Recording")]
    [InlineData("Transcription")]
    [InlineData("AiSummary")]
    [InlineData("Bookmarks")]
    public void SyncReadiness_AProcessThatIsNotApplicableIsNotAwaited(string process)
    {
        var flags = new SyncReadinessFlags();
        flags.SetAllCompleted();
        // Reflection builds the Is{process}Processed and {process}Applicable names. Renaming
        // either property makes GetProperty return null, and the test then fails at the
        // dereference.
        typeof(SyncReadinessFlags).GetProperty($"Is{process}Processed")!.SetValue(flags, false);
        Assert.False(flags.IsReadyForSync);

        // With its Applicable flag off, the process drops out of the requirement, so its
        // unfinished state no longer blocks readiness.
        typeof(SyncReadinessFlags).GetProperty($"{process}Applicable")!.SetValue(flags, false);

        Assert.True(flags.IsReadyForSync);
    }

    [Fact]
    public void CallSyncState_BecomesASyncRequestMessage()
    {
        // Each field carried into the message gets a distinct value, so a swapped or dropped
        // mapping shows up in the tuple comparison.
        var state = new CallSyncState
        {
            CallRecordId = "call-1", TenantCode = "acme", UserId = "u1", ApplicationUrl = "https://app",
            IsPackageInstall = true, UpdateCount = 3, AccumulatedPayload = new SFSyncPayload { CallRemoteId = "r1" }
        };
        state.Flags.SetAllCompleted();

        var message = state.ToSyncRequestMessage();

        // UpdateCount appears on the message as AggregatedEventCount.
        Assert.Equal(("call-1", "acme", "u1", "https://app", true, 3), (message.CallRecordId, message.TenantCode, message.UserId, message.ApplicationUrl, message.IsPackageInstall, message.AggregatedEventCount));
        // Assert.Same requires the message to hold the very payload object, not a copy, so later
        // changes to AccumulatedPayload are visible through it.
        Assert.Same(state.AccumulatedPayload, message.SyncPayload);
        Assert.True(message.ReadinessFlags.IsReadyForSync);
        // The message keeps the state's creation time rather than stamping its own, and its Id
        // must be filled in.
        Assert.Equal(state.CreatedAt, message.CreatedAt);
        Assert.False(string.IsNullOrEmpty(message.Id));
    }
}

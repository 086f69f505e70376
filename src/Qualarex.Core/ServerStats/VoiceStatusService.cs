/*
 * Asks the voice status endpoint for its state and maps the JSON status string to Online, Offline
 * or NoConnection. Only 200 and 503 responses are read. Other statuses, unexpected JSON and
 * exceptions all give NoConnection, while cancellation requested through the caller's token is
 * rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Qualarex.Core.ServerStats;

public sealed class VoiceStatusService{
	private const string Url="https://game-portal.example/api/voice_status.php"; private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(5)}; 
	/// <summary>
	/// "online" counts only with a success status, so a 503 that says online gives NoConnection.
	/// "offline" is accepted with either status, and both strings must match exactly, including
	/// case.
	/// </summary>
	public async Task<VoiceServerState> GetAsync(CancellationToken cancellationToken=default){try{using var response=await Http.GetAsync(Url,HttpCompletionOption.ResponseHeadersRead,cancellationToken);if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.ServiceUnavailable)return VoiceServerState.NoConnection;await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);using var document=await JsonDocument.ParseAsync(stream,default,cancellationToken);if(document.RootElement.ValueKind!=JsonValueKind.Object||!document.RootElement.TryGetProperty("status",out var status)||status.ValueKind!=JsonValueKind.String)return VoiceServerState.NoConnection;return status.GetString()switch{"online" when response.IsSuccessStatusCode => VoiceServerState.Online,"offline" => VoiceServerState.Offline,_ => VoiceServerState.NoConnection};}catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){throw;}catch{return VoiceServerState.NoConnection;}}
}

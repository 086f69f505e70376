/*
 * Fetches the portal's client summary as JSON and turns it into a snapshot of online players plus
 * an offline flag. GetAsync bounds the body size, parses with a depth limit, skips malformed
 * entries and caps the list. GetText reads fields that may be strings or numbers. Every failure
 * returns null, except cancellation requested through the caller's token, which is rethrown.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Qualarex.Core.ServerStats;

public sealed class OnlinePlayersService{ 
	private const string Url="https://game-portal.example/api/summary.php";
	private const int MaximumResponseBytes=1024*1024; 
	private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(8)}; 
	public async Task<OnlinePlayersSnapshot?> GetAsync(CancellationToken ct=default){
		try{
			using var response=await Http.GetAsync(Url,HttpCompletionOption.ResponseHeadersRead,ct);
			if(!response.IsSuccessStatusCode)return null;
			// A declared length over 1 MiB is refused before any reading, and the loop below still
			// counts bytes for responses that carry no length header.
			if(response.Content.Headers.ContentLength is {}declaredLength&&declaredLength>MaximumResponseBytes)return null;
			await using var raw=await response.Content.ReadAsStreamAsync(ct);
			using var body=new MemoryStream();
			var buffer=new byte[8192];
			var total=0;
			int count;
			while((count=await raw.ReadAsync(buffer.AsMemory(0,buffer.Length),ct))>0){
				// Example: after 128 full 8192-byte chunks the total is exactly 1,048,576, which
				// still passes, but any further byte pushes it over the limit and the call returns
				// null instead of buffering more.
				total+=count;if(total>MaximumResponseBytes)return null;body.Write(buffer,0,count);
			}
			body.Position=0;
			using var document=await JsonDocument.ParseAsync(body,new JsonDocumentOptions{MaxDepth=32},ct);
			var root=document.RootElement; if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("Clients",out var clients)||clients.ValueKind!=JsonValueKind.Array)return null;
			// This is true only when Server is an object whose ServerName is "Offline" in any
			// casing. A missing or malformed Server leaves it false.
			var serverOffline=root.TryGetProperty("Server",out var server)&&server.ValueKind==JsonValueKind.Object&&GetText(server,"ServerName") is {}name&&name.Equals("Offline",StringComparison.OrdinalIgnoreCase);
			var players=new List<OnlinePlayer>();
			foreach(var client in clients.EnumerateArray()){
				if(client.ValueKind!=JsonValueKind.Object)continue;
				var player=GetText(client,"Name");
				if(string.IsNullOrWhiteSpace(player))continue;
				players.Add(new OnlinePlayer(player.Trim(),GetText(client,"Level")??"—",GetText(client,"Class")??"—",GetText(client,"SectionID")??"—"));
				// Stops after 256 accepted players, and skipped entries don't count toward that
				// limit.
				if(players.Count==256)break;
			}
			return new OnlinePlayersSnapshot(serverOffline,players);
		}
		catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;} 
		catch{
			return null;
		}
	} 
	private static string? GetText(JsonElement source,string field){
		if(!source.TryGetProperty(field,out var value))return null;
		// A number comes back as its raw JSON text, so 42 becomes "42". Any other kind yields
		// null, and the caller then substitutes a dash.
		return value.ValueKind switch{JsonValueKind.String=>value.GetString(),JsonValueKind.Number=>value.GetRawText(),_=>null};
	}
}

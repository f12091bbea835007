// A small working replacement for the shared-cockpit hub server, which can't be reached from here.
// Written from the program's calls alone: each session code is a SignalR group, and what one pilot
// sends goes to the others in that group. Start it with --urls http://127.0.0.1:5000.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<SharedCockpitHub>("/sharedcockpithub");
app.Run();

public class SharedCockpitHub : Hub
{
    public Task JoinSession(string code) => Groups.AddToGroupAsync(Context.ConnectionId, code);

    public Task SendAircraftData(string code, JsonElement data) =>
        Clients.OthersInGroup(code).SendAsync("ReceiveAircraftData", data);

    public Task SendLightStates(string code, JsonElement lights) =>
        Clients.OthersInGroup(code).SendAsync("ReceiveLightStates", lights);

    public Task SendG1000Event(string code, JsonElement eventData) =>
        Clients.OthersInGroup(code).SendAsync("ReceiveG1000Event", eventData);

    /// <summary>
    /// The caller gives control away (givingControl) or takes it; the others get the opposite.
    /// </summary>
    public async Task TransferControl(string code, bool givingControl)
    {
        await Clients.Caller.SendAsync("ControlStatusChanged", !givingControl);
        await Clients.OthersInGroup(code).SendAsync("ControlStatusChanged", givingControl);
    }
}

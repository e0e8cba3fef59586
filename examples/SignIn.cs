// What Mirara Desktop does before the Unreal bridge can connect: sign in once, save the session
// ticket, and mark a local folder as the workspace's. Usage:
//   dotnet run examples/SignIn.cs -- <server> <user> <password> <workspace> <repo> <folder>
#:project ../003_MiraraCore/Mirara.Core.csproj
#:property PublishAot=false
using Mirara.Core;

var (server, user, password, workspace, repo, folder) = (args[0], args[1], args[2], args[3], args[4], args[5]);
using var api = new Api(server);
await api.Login(user, password);
api.RememberSession();
new LocalWorkspace(Path.GetFullPath(folder), api.Address, api.Username, workspace, repo).Dispose();
Console.WriteLine($"Signed in as {api.Username}; {Path.GetFullPath(folder)} is workspace {workspace}.");

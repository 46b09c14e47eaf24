using SelvaVia.PublishTool;

// Publishes the fighter as a signed game package:
//   <outRoot>/server/games/fighter3d/1/ and <outRoot>/client/minigame/fighter3d/1/
// <srcDir> holds Fighter3D.Server.dll, Fighter3D.Core.dll and the engine-side Fighter3D.Client.dll.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: PublishFighter3D <srcDir> <outRoot> <privateKeyPem file>");
    return 2;
}

var spec = new GameSpec
{
    GameId = "fighter3d",
    Version = 1,
    MinFrameworkVersion = 1,
    PlayerCount = 2,
    TickRateHz = 10,
    ServerAssembly = "Fighter3D.Server.dll",
    ServerEntryType = "Fighter3D.Server.FighterServerRoom",
    CoreDll = "Fighter3D.Core.dll",
    ClientDll = "Fighter3D.Client.dll",
    ClientEntryType = "Fighter3D.Client.FighterClient",
};
new PublishLayout().Publish(args[0], args[1], spec, File.ReadAllText(args[2]));
Console.WriteLine($"published {spec.GameId}@{spec.Version} into {Path.GetFullPath(args[1])}");
return 0;

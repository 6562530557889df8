// Stand-in for IIS's appcmd.exe (%windir%\system32\inetsrv\appcmd.exe), only for running
// Install-Patch under Wine: "appcmd stop|start apppool /apppool.name:NAME" records the pool's
// state in apppools.txt beside this exe, prints the result as appcmd does and exits 0.
if (args.Length < 3 || args[1] != "apppool" || args[0] is not ("stop" or "start") || !args[2].StartsWith("/apppool.name:"))
{
    Console.Error.WriteLine("ERROR ( message:Unknown command. )");
    return 1;
}

string pool = args[2]["/apppool.name:".Length..].Trim('"');
string state = Path.Combine(AppContext.BaseDirectory, "apppools.txt");
var pools = (File.Exists(state) ? File.ReadAllLines(state) : []).Where(l => !l.StartsWith(pool + "=")).ToList();
pools.Add($"{pool}={(args[0] == "stop" ? "Stopped" : "Started")}");
File.WriteAllLines(state, pools);
Console.WriteLine($"\"{pool}\" successfully {args[0]}{(args[0] == "stop" ? "ped" : "ed")}.");
return 0;

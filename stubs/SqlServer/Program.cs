// Stand-in for Microsoft SQL Server, which can't be had on this machine. It speaks TDS 7.4 as SqlClient does
// (without encryption) on 127.0.0.1, and runs the plain T-SQL of the project's scripts on SQLite, one file per
// database in the data folder (a database is made on its first login).
//
//     SqlServerStandIn PORT DATA_FOLDER
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, data in {folder}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() =>
            {
                using (client)
                using (var engine = new Engine(folder))
                {
                    try { new TdsSession(client.GetStream(), engine).Run(); }
                    catch (IOException) { }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }) { IsBackground = true }.Start();
        }
    }
}

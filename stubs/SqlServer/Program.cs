// Stand-in for SQL Server (it cannot be had on these machines): listens on a loopback port, speaks
// the part of TDS 7.4 that Microsoft.Data.SqlClient needs for this project (Encrypt=False), and keeps
// each database in a SQLite file of the data folder; master.sqlite is its catalogue.
// Usage: SqlServer <port> <dataFolder>
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: SqlServer <port> <dataFolder>");
    return 2;
}

var catalog = new Catalog(Path.GetFullPath(args[1]));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(args[1])}");

var spid = 50;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var connection = new TdsConnection(client, catalog, (ushort)Interlocked.Increment(ref spid));
    _ = Task.Run(connection.RunAsync);
}

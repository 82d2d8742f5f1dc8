using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using velteTix;
using Xunit;

namespace velteTix.Tests
{
    // The client over TCP and the demo, each against the stand-in server in stubs/RouteServer.
    public class ClientTests
    {
        /// <summary>
        /// After Start on port 0, LocalEndpoint holds the port the system picked, so tests never
        /// compete for a fixed port.
        /// </summary>
        private static int PortOf(TcpListener AListener)
        {
            return ((IPEndPoint)AListener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Each client gets its own transport, connected to the server before the client is handed
        /// back.
        /// </summary>
        private static TkbmMWSimpleClient Connect(TcpListener AServer)
        {
            TkbmMWTCPIPTransport t = new TkbmMWTCPIPTransport();
            t.Connect("127.0.0.1", PortOf(AServer));
            TkbmMWSimpleClient s = new TkbmMWSimpleClient();
            s.Transport = t;
            return s;
        }

        [Fact]
        public void StatesAreOpenedAndReleased()
        {
            TcpListener server = RouteServer.Program.Start(0);
            try
            {
                TkbmMWSimpleClient s = Connect(server);
                Assert.Equal(0, s.SendRequestEx("RW_NETCALC", "", -1, "SETNET", 1));
                int id = s.StateID;
                Assert.True(id > 0);
                // Passing the same number back reaches the same state, and the server echoes that
                // number unchanged.
                Assert.Equal(0, s.SendRequestEx("RW_NETCALC", "", id, "GISFORMAT", 5));
                Assert.Equal(id, s.StateID);
                // The server answers true only if it removed the state, and the client then drops
                // back to state -1.
                Assert.True(s.ReleaseStateEx("RW_NETCALC", "", id));
                Assert.Equal(-1, s.StateID);
                s.Transport.Disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ServerErrorsThrowWithTheirText()
        {
            TcpListener server = RouteServer.Program.Start(0);
            try
            {
                TkbmMWSimpleClient s = Connect(server);
                // NOSUCH is not a function of RW_NETBASE, so the server replies with a
                // function-not-available status whose text names it; the client throws that text.
                Exception e = Assert.Throws<Exception>(() => s.SendRequest("RW_NETBASE", "", "NOSUCH", 1, "x"));
                Assert.Equal(s.StatusText, e.Message);
                Assert.Contains("NOSUCH", e.Message);
                Assert.True(s.IsError());
                // The connection stays usable after an error.
                object[] r = (object[])s.SendRequest("RW_NETBASE", "", "COORDINATE2NODE", 1, -72.275277, 41.327525);
                Assert.Equal(0, r[0]);
                Assert.True(s.IsOK());
                s.Transport.Disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ConnectWhereNothingListensThrows()
        {
            // Starting and stopping a listener yields a port that was just free and now has
            // nothing listening, so the connect is refused.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = PortOf(l);
            l.Stop();
            Assert.ThrowsAny<SocketException>(() => new TkbmMWTCPIPTransport().Connect("127.0.0.1", port));
        }

        [Fact]
        public void TransportReadsAtTheOffsetConnectsAgainAndTimesOut()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                TkbmMWTCPIPTransport t = new TkbmMWTCPIPTransport();
                // Two rounds show that a transport can connect again after Disconnect.
                for (int i = 0; i < 2; i++)
                {
                    t.Connect("127.0.0.1", PortOf(l));
                    using (Socket peer = l.AcceptSocket())
                    {
                        peer.Send(new byte[] { 1, 2, 3 });
                        byte[] B = { 9, 9, 0, 0, 0 };
                        // Reading at offset 2 fills B[2..4] and leaves the first two bytes as they
                        // were.
                        Assert.Equal(3, t.Read(B, 2, 3));
                        Assert.Equal(new byte[] { 9, 9, 1, 2, 3 }, B);
                    }
                    t.Disconnect();
                }

                // On the compact framework, a Read or Write that the peer leaves waiting fails the
                // call with "Timeout"; the peer neither answers nor reads.
                t.IsCompactFramework = true;
                t.RequestTimeout = 200;
                t.ConnectTimeout = 200;
                t.Connect("127.0.0.1", PortOf(l));
                using (Socket peer = l.AcceptSocket())
                    Assert.Equal("Timeout", Assert.Throws<Exception>(() => t.Read(new byte[1], 0, 1)).Message);
                t.Disconnect();
                t.Connect("127.0.0.1", PortOf(l));
                using (Socket peer = l.AcceptSocket())
                    Assert.Equal("Timeout", Assert.Throws<Exception>(() => t.Write(new byte[64 << 20], 0, 64 << 20)).Message);
                t.Disconnect();
            }
            finally
            {
                l.Stop();
            }
        }

        [Fact]
        public void DemoRunsEndToEnd()
        {
            // The demo runs in a fresh directory, so the files it fetches can be found and read
            // back afterwards.
            string dir = Directory.CreateTempSubdirectory("drabetor").FullName;
            TcpListener server = RouteServer.Program.Start(3000);
            string output;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DrabeTor.dll"));
                psi.WorkingDirectory = dir;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process p = Process.Start(psi);
                output = p.StandardOutput.ReadToEnd();
                string errors = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                // Putting the demo's output and errors in the message shows what went wrong when
                // it fails.
                Assert.True(p.ExitCode == 0, output + errors);
            }
            finally
            {
                server.Stop();
            }
            string[] lines = output.Split('\n').Select(x => x.TrimEnd('\r')).ToArray();
            // Takes the value of a name=value token from a space-separated line, e.g. "dist" in
            // "RouteList: err=0 dist=3.5" gives "3.5"; it throws if the token is missing.
            string Value(string ALine, string AName) => ALine.Split(' ').First(x => x.StartsWith(AName + "=")).Substring(AName.Length + 1);

            string from = Value(lines.Single(x => x.StartsWith("Coordinate2Node From: err=0 ")), "node");
            string to = Value(lines.Single(x => x.StartsWith("Coordinate2Node To: err=0 ")), "node");
            string[] routes = lines.Where(x => x.StartsWith("RouteList: err=0 ")).ToArray();
            Assert.Equal(2, routes.Length);
            foreach (string r in routes)
            {
                // A route from a node to itself has no length.
                Assert.Equal(from != to, double.Parse(Value(r, "dist")) > 0);
                Assert.Equal(from != to, double.Parse(Value(r, "time")) > 0);
            }
            // Every node in the demo's area lies near longitude -72, so printed X values begin
            // with -7.
            Assert.Contains(lines, x => x.StartsWith("____________Coordinate[0]: X=-7"));
            Assert.Contains("IsoPoly2(2,TRUE,0,0,0,0)", lines);
            Assert.Equal(2, lines.Count(x => x.StartsWith("Got files back.")));

            string route = Path.Combine(dir, Value(routes[0], "file"));
            DataSet ds = new DataSet();
            ds.ReadXmlSchema(route + ".xsd");
            ds.ReadXml(route + ".xml");
            // Reading the schema before the data restores the column types the server wrote.
            Assert.Equal(from, ds.Tables["ATTRIBUTES"].Rows[0]["FROMNODE"].ToString());
            // POINTS holds one row per node on the path, so it matches the demo's count of printed
            // coordinates.
            Assert.Equal(lines.Count(x => x.StartsWith("____________Coordinate[")), ds.Tables["POINTS"].Rows.Count);

            // "filename=" is 9 characters, so Substring(9) leaves just the name.
            string iso = Path.Combine(dir, lines.Single(x => x.StartsWith("filename=")).Substring(9));
            Assert.True(File.Exists(iso + ".shx"));
            var features = Shapefile.ReadAllFeatures(iso + ".shp");
            // MINUTES comes back as a double, one feature per step, in the order the steps were
            // added.
            Assert.Equal(new object[] { 2.0, 4.0, 6.0 }, features.Select(f => f.Attributes["MINUTES"]));
            Assert.All(features, f => Assert.IsAssignableFrom<IPolygonal>(f.Geometry));
            Assert.True(features[0].Geometry.Area > 0);
            // A longer time reaches more of the grid, so the 6-minute hull covers more than the
            // 2-minute hull.
            Assert.True(features[0].Geometry.Area < features[2].Geometry.Area);
        }
    }
}

// Stand-in for the application server that DrabeTor talks to: not the real server, only its
// RW_NETBASE and RW_NETCALC services with the functions the demo calls. It speaks the wire format
// through velteTix's own stream and transport classes, and routes on a small road network built
// here (a grid over the demo's area) instead of real map data.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using velteTix;

namespace RouteServer
{
    // The settings one RW_NETCALC state keeps between calls.
    public class NetState
    {
        public int Net;
        public bool Fastest;
        public bool ExtraVars;
        public int GisFormat;
        public Dictionary<int, int> NodeLists = new Dictionary<int, int>();
        public List<double> Steps = new List<double>();
    }

    public record Link(int To, double Km, double Minutes);

    public class Program
    {
        const double MinLon = -72.275277, MaxLon = -71.839077, MinLat = 41.327525, MaxLat = 41.699847;
        const int GridSize = 9;

        public static readonly string OutDir = Path.Combine(Path.GetTempPath(), "RouteServer");

        // Nodes are numbered from 1, row by row from the south-west corner.
        static readonly double[] NodeX = new double[GridSize * GridSize + 1];
        static readonly double[] NodeY = new double[GridSize * GridSize + 1];
        static readonly List<Link>[] Links = new List<Link>[GridSize * GridSize + 1];

        static readonly Dictionary<int, NetState> States = new Dictionary<int, NetState>();
        static int LastStateID = 0;

        static readonly Dictionary<string, Dictionary<string, Func<NetState, object[], object>>> Services =
            new Dictionary<string, Dictionary<string, Func<NetState, object[], object>>>
        {
            ["RW_NETBASE"] = new Dictionary<string, Func<NetState, object[], object>>
            {
                ["COORDINATE2NODE"] = (s, a) => new object[] { 0, NearestNode(Convert.ToDouble(a[1]), Convert.ToDouble(a[2])) },
                ["GETFILE"] = (s, a) => GetFile(Convert.ToInt32(a[0]), (string)a[1]),
            },
            ["RW_NETCALC"] = new Dictionary<string, Func<NetState, object[], object>>
            {
                ["SETNET"] = (s, a) => { s.Net = Convert.ToInt32(a[0]); return 0; },
                ["SETFASTEST"] = (s, a) => { s.Fastest = true; return 0; },
                ["EXTRAVARCREATE"] = (s, a) => { s.ExtraVars = true; return 0; },
                ["GISFORMAT"] = (s, a) => { s.GisFormat = Convert.ToInt32(a[0]); return 0; },
                ["NODELISTSET"] = (s, a) => { s.NodeLists[Convert.ToInt32(a[0])] = Convert.ToInt32(a[1]); return 0; },
                ["STEPSADD"] = (s, a) => { s.Steps.Add(Convert.ToDouble(a[0])); return 0; },
                ["ROUTELIST"] = RouteList,
                ["ISOPOLY2"] = IsoPoly2,
            },
        };

        static Program()
        {
            // Every third row and column is a main road at 80 km/h, the rest go at 40 km/h.
            for (int r = 0; r < GridSize; r++)
                for (int c = 0; c < GridSize; c++)
                {
                    int id = r * GridSize + c + 1;
                    NodeX[id] = MinLon + c * (MaxLon - MinLon) / (GridSize - 1);
                    NodeY[id] = MinLat + r * (MaxLat - MinLat) / (GridSize - 1);
                    Links[id] = new List<Link>();
                    if (c > 0)
                        AddRoad(id - 1, id, r % 3 == 0);
                    if (r > 0)
                        AddRoad(id - GridSize, id, c % 3 == 0);
                }
            Directory.CreateDirectory(OutDir);
        }

        static void AddRoad(int a, int b, bool main)
        {
            double km = Km(NodeX[a], NodeY[a], NodeX[b], NodeY[b]);
            double minutes = km / (main ? 80 : 40) * 60;
            Links[a].Add(new Link(b, km, minutes));
            Links[b].Add(new Link(a, km, minutes));
        }

        static double Km(double x1, double y1, double x2, double y2)
        {
            double kx = 111.32 * Math.Cos((y1 + y2) / 2 * Math.PI / 180);
            return Math.Sqrt(Math.Pow((x2 - x1) * kx, 2) + Math.Pow((y2 - y1) * 111.32, 2));
        }

        static int NearestNode(double x, double y)
        {
            return Enumerable.Range(1, GridSize * GridSize).OrderBy(n => Km(x, y, NodeX[n], NodeY[n])).First();
        }

        // Cost from the node to every node, by time or by length; prev holds the way back.
        static double[] Dijkstra(int from, bool byTime, int[] prev)
        {
            double[] best = Enumerable.Repeat(double.MaxValue, Links.Length).ToArray();
            PriorityQueue<int, double> queue = new PriorityQueue<int, double>();
            best[from] = 0;
            queue.Enqueue(from, 0);
            while (queue.TryDequeue(out int n, out double cost))
            {
                if (cost > best[n])
                    continue;
                foreach (Link l in Links[n])
                {
                    double c = cost + (byTime ? l.Minutes : l.Km);
                    if (c < best[l.To])
                    {
                        best[l.To] = c;
                        prev[l.To] = n;
                        queue.Enqueue(l.To, c);
                    }
                }
            }
            return best;
        }

        // ROUTELIST(?, origin list, destination list, ...) answers [0, km, minutes, result].
        static object RouteList(NetState s, object[] a)
        {
            int from = s.NodeLists[Convert.ToInt32(a[1])];
            int to = s.NodeLists[Convert.ToInt32(a[2])];
            int[] prev = new int[Links.Length];
            Dijkstra(from, s.Fastest, prev);
            List<int> path = new List<int> { to };
            while (path[0] != from)
                path.Insert(0, prev[path[0]]);
            double km = 0, minutes = 0;
            for (int i = 1; i < path.Count; i++)
            {
                Link l = Links[path[i - 1]].First(k => k.To == path[i]);
                km += l.Km;
                minutes += l.Minutes;
            }

            string[] names = { "FROMNODE", "TONODE", "DISTANCE", "TIME" };
            object[] values = { from, to, km, minutes };
            object result;
            if (s.GisFormat == 3)
            {
                DataSet ds = new DataSet("ROUTE");
                DataTable attributes = ds.Tables.Add("ATTRIBUTES");
                for (int i = 0; i < names.Length; i++)
                    attributes.Columns.Add(names[i], values[i].GetType());
                attributes.Rows.Add(values);
                DataTable points = ds.Tables.Add("POINTS");
                points.Columns.Add("NODE", typeof(int));
                points.Columns.Add("X", typeof(double));
                points.Columns.Add("Y", typeof(double));
                foreach (int n in path)
                    points.Rows.Add(n, NodeX[n], NodeY[n]);
                string name = NewName("route");
                ds.WriteXml(Path.Combine(OutDir, name + ".xml"));
                ds.WriteXmlSchema(Path.Combine(OutDir, name + ".xsd"));
                result = name;
            }
            else if (s.GisFormat == 5)
            {
                // [version, fields as [name, type, width, decimals], records as [attributes, sections]]
                object[] fields = names.Select((f, i) => (object)new object[] { f, "N", 12, values[i] is int ? 0 : 4 }).ToArray();
                object[] section = path.Select(n => (object)new object[] { NodeX[n], NodeY[n] }).ToArray();
                object[] record = { values, new object[] { section } };
                result = new object[] { 1, fields, new object[] { record } };
            }
            else
                throw new Exception("ROUTELIST has no result for GISFORMAT " + s.GisFormat);
            return new object[] { 0, km, minutes, result };
        }

        // ISOPOLY2(list, ...): for each step, the area reachable from the list's node within the
        // step's minutes, as a polygon shapefile; answers [0, file name].
        static object IsoPoly2(NetState s, object[] a)
        {
            if (s.GisFormat != 1)
                throw new Exception("ISOPOLY2 has no result for GISFORMAT " + s.GisFormat);
            int from = s.NodeLists[Convert.ToInt32(a[0])];
            double[] minutes = Dijkstra(from, true, new int[Links.Length]);
            GeometryFactory factory = new GeometryFactory();
            List<IFeature> features = new List<IFeature>();
            foreach (double step in s.Steps)
            {
                List<Coordinate> reached = new List<Coordinate>();
                for (int n = 1; n < Links.Length; n++)
                    if (minutes[n] <= step)
                        foreach (Link l in Links[n])
                        {
                            // The node itself at f = 0, and as far along the link as the time left goes.
                            double f = Math.Min(1, (step - minutes[n]) / l.Minutes);
                            reached.Add(new Coordinate(NodeX[n], NodeY[n]));
                            reached.Add(new Coordinate(NodeX[n] + f * (NodeX[l.To] - NodeX[n]), NodeY[n] + f * (NodeY[l.To] - NodeY[n])));
                        }
                Geometry hull = factory.CreateMultiPointFromCoords(reached.ToArray()).ConvexHull();
                features.Add(new Feature(hull, new AttributesTable { { "MINUTES", step } }));
            }
            string name = NewName("iso");
            Shapefile.WriteAllFeatures(features, Path.Combine(OutDir, name + ".shp"));
            return new object[] { 0, name };
        }

        // GETFILE(mode, name): mode 3 gives the .xml and .xsd, mode 1 the .shp, .shx and .dbf.
        static object GetFile(int mode, string name)
        {
            string[] extensions = mode == 3 ? new[] { ".xml", ".xsd" } : mode == 1 ? new[] { ".shp", ".shx", ".dbf" } : null;
            if (extensions == null)
                throw new Exception("GETFILE has no mode " + mode);
            return extensions.Select(e => (object)File.ReadAllBytes(Path.Combine(OutDir, name + e))).ToArray();
        }

        static string NewName(string prefix)
        {
            return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // Reads the request body in the order TkbmMWCustomRequestStream.WriteRequest writes it.
        static void ReadRequest(TkbmMWCustomRequestStream r)
        {
            r.ReadTransportStreamHeader();
            r.ServiceName = r.ReadString();
            r.ServiceVersion = r.ReadString();
            r.Function = r.ReadString();
            r.UserName = r.ReadString();
            r.Password = r.ReadString();
            r.Token = r.ReadString();
            r.Location = r.ReadString();
            r.StateID = (int)r.ReadInteger();
            r.Data = r.ReadVariant();
            r.Attributes = new String[r.ReadCount()];
            for (int n = 0; n < r.Attributes.Length; n++)
                r.Attributes[n] = r.ReadString();
            r.Args = new Object[r.ReadCount()];
            for (int n = 0; n < r.Args.Length; n++)
                r.Args[n] = r.ReadVariant();
            if (r.ReadInteger() != 0)
                r.ReadStream(r.Stream);
        }

        // Calls the function and writes the reply in the order TkbmMWCustomResponseStream reads it.
        static void Answer(TkbmMWCustomRequestStream req, TkbmMWCustomResponseStream resp)
        {
            object result = null;
            resp.StateID = -1;
            try
            {
                bool stateful = req.ServiceName == "RW_NETCALC";
                if (!Services.TryGetValue(req.ServiceName, out var service))
                {
                    resp.StatusCode = -TkbmMWGlobal.ZENMEVIO_ERR_SERVICENOTAVAIL;
                    resp.StatusText = "Service " + req.ServiceName + " not available";
                }
                else if (req.Function == "__RELEASESTATE")
                {
                    lock (States)
                        result = stateful && States.Remove(req.StateID);
                }
                else if (!service.TryGetValue(req.Function, out var function))
                {
                    resp.StatusCode = -TkbmMWGlobal.ZENMEVIO_ERR_FUNCNOTAVAIL;
                    resp.StatusText = "Function " + req.Function + " not available in service " + req.ServiceName;
                }
                else
                {
                    NetState state = null;
                    if (stateful)
                        lock (States)
                        {
                            if (req.StateID == -1)
                                States[req.StateID = ++LastStateID] = new NetState();
                            state = States[req.StateID];
                            resp.StateID = req.StateID;
                        }
                    result = function(state, req.Args);
                }
            }
            catch (Exception e)
            {
                resp.StatusCode = -TkbmMWGlobal.ZENMEVIO_ERR_EXCEPTION;
                resp.StatusText = e.Message;
            }

            resp.WriteTransportStreamHeader();
            resp.WriteInteger(resp.StatusCode);
            resp.WriteString(resp.StatusText);
            resp.WriteInteger(resp.InternalCode);
            resp.WriteString(resp.Token);
            resp.WriteInteger(resp.StateID);
            resp.WriteVariant(resp.Data);
            resp.WriteCount(0);
            if (resp.StatusCode == 0)
            {
                resp.WriteVariant(result);
                resp.WriteCount(0);
            }
        }

        // Serves one connection, request after request, until the client closes it.
        static void Serve(Socket socket)
        {
            TkbmMWTCPIPTransport t = new TkbmMWTCPIPTransport();
            t._NetworkStream = new NetworkStream(socket, true);
            try
            {
                while (true)
                {
                    TkbmMWCustomRequestStream req = new TkbmMWCustomRequestStream();
                    long l = req.GetVerificationHeader(t);
                    byte[] B = new byte[Math.Max(l, 0)];
                    if (l < 0 || t.Read(B, 0, B.Length) != l)
                        break;
                    req.FDataStream.Write(B, 0, B.Length);
                    req.FDataStream.Position = 0;
                    ReadRequest(req);

                    TkbmMWCustomResponseStream resp = new TkbmMWCustomResponseStream();
                    Answer(req, resp);
                    B = Encoding.ASCII.GetBytes(resp.GenerateVerificationHeader(resp.FDataStream.Length));
                    t.Write(B, 0, B.Length);
                    t.WriteStream(resp.FDataStream);
                    t.EndWrite();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection dropped: " + e.Message);
            }
            t.Disconnect();
        }

        // Listens on 127.0.0.1 and serves each connection on its own thread.
        public static TcpListener Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
            Start(port);
            Console.WriteLine("RouteServer listening on 127.0.0.1:" + port + ", files in " + OutDir);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

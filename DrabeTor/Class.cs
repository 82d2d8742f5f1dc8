using System;
using System.IO;
using System.Runtime; 
using System.Runtime.Remoting; 
using velteTix;

namespace DrabeTor
{
	class Class
	{
		[STAThread]
		static void Main(String[] args)
		{
			// Seeded from the clock, so each run routes between different points.
			Random myrand=new Random();
			object _res;
			object[] _arr;
			double lat,lon,lat2,lon2;
			int err,orignode,destnode;
			String basename, netname, pw;
			int porttouse=1;

			basename="RW_NETBASE";
			netname="RW_NETCALC";
			pw="";
			porttouse=1;

			// This one connects to kbmMW server

			velteTix.TkbmMWTCPIPTransport t=new velteTix.TkbmMWTCPIPTransport();
			t.RequestTimeout=60000;
			t.Connect("127.0.0.1",3000);

			// The client sends nothing by itself and goes through the transport assigned below, so
			// Connect must come first.
			velteTix.TkbmMWSimpleClient s=new velteTix.TkbmMWSimpleClient();
			s.Transport=t;

            // Each coordinate is min + NextDouble()*(max-min), which stays inside a fixed box.
            // With NextDouble()=0.5, lon = -72.275277 + 0.5*0.4362 = -72.057177, and lat would be
            // 41.327525 + 0.5*0.372322 = 41.513686.
            lon=-72.275277+myrand.NextDouble()*(-71.839077-(-72.275277));//x1
            lat=41.327525+myrand.NextDouble()*(41.699847-41.327525);//y1
            lon2=-72.275277+myrand.NextDouble()*(-71.839077-(-72.275277));//x2
            lat2=41.327525+myrand.NextDouble()*(41.699847-41.327525);//y2
			Console.WriteLine("This demo calculates a route from a random point to another random point in a map.");
            Console.WriteLine("Calculating from (X,Y)="+lon+","+lat);
            Console.WriteLine("            To   (X,Y)="+lon2+","+lat2);
            
            _res=s.SendRequestEx(netname,pw,-1,"SETNET",porttouse);
            // Read right after SETNET, which was sent with -1. Later network requests reuse this
            // id.
            int id=s.StateID;
            _res=s.SendRequestEx(netname,pw,id,"SETFASTEST");
            _res=s.SendRequestEx(netname,pw,id,"EXTRAVARCREATE");
            _res=s.SendRequestEx(netname,pw,id,"GISFORMAT",3);
            // The reply array holds an error code at index 0 and the node number at index 1.
            _arr=(object[])s.SendRequestEx(basename,pw,-1,"COORDINATE2NODE",porttouse,lon,lat);
            err=(int)_arr[0];
            orignode=(int)_arr[1];
            Console.WriteLine("Coordinate2Node From: err="+err+" node="+orignode);
            _arr=(object[])s.SendRequestEx(basename,pw,-1,"COORDINATE2NODE",porttouse,lon2,lat2);
            err=(int)_arr[0];
            destnode=(int)_arr[1];
            Console.WriteLine("Coordinate2Node To: err="+err+" node="+destnode);
            _res=s.SendRequestEx(netname,pw,id,"NODELISTSET",1,orignode);
			_res=s.SendRequestEx(netname,pw,id,"NODELISTSET",2,destnode);
			// Sent only after both NODELISTSET calls. With GISFORMAT 3 active, index 3 of the
			// reply is a file name string.
			_arr=(object[])s.SendRequestEx(netname,pw,id,"ROUTELIST",3,1,2,3,0,0,0,false,1);
            err=(int)_arr[0];
            double df_BaseDistance=(double)_arr[1];
            double df_BaseRouteTime=(double)_arr[2];
			String filename=(String)_arr[3];
			Console.WriteLine("RouteList: err="+err+" dist="+df_BaseDistance+" time="+df_BaseRouteTime+" file="+filename);

			// Two byte arrays come back, the first written as .xml and the second as .xsd next to
			// the name.
			_arr=(object[])s.SendRequestEx(basename,pw,-1,"GETFILE",3,filename);		// Mode 3: _arg0=filename, call returns filedata
			if(!s.IsOK())
				Console.WriteLine("Error:"+s.StatusText);
			else
			{
				byte[] _vo=(byte[])_arr[0];
				byte[] _vo2=(byte[])_arr[1];
				FileStream _file=File.Create(filename+".xml");
				_file.Write(_vo,0,_vo.Length);
				_file.Close();
				_file=File.Create(filename+".xsd");
				_file.Write(_vo2,0,_vo2.Length);
				_file.Close();

				Console.WriteLine("Got files back. Stored in {0}.*",filename);
			}

			// Changes the format of the next ROUTELIST, so index 3 of its reply becomes a nested
			// object array instead of a file name.
			s.SendRequestEx(netname,pw,id,"GISFORMAT",5);			// Mode 5: _arg0=5 return results in array
			_arr=(object[])s.SendRequestEx(netname,pw,id,"ROUTELIST",3,1,2,3,0,0,0,false,1);
            err=(int)_arr[0];
            df_BaseDistance=(double)_arr[1];
            df_BaseRouteTime=(double)_arr[2];

			object[] xs=(object[])_arr[3];
			Console.WriteLine("RouteList: err="+err+" dist="+df_BaseDistance+" time="+df_BaseRouteTime);
			Console.WriteLine("Traversing array");
			Console.WriteLine("_arr[0]: Array version="+xs[0].ToString());
			Console.WriteLine("_arr[1]: Fields");
			// Each field entry is an array of name, type, width and decimals.
			object[] xs1=(object[])xs[1];
			int t1;
			for(t1=0;t1<xs1.Length;t1++)
			{
				object[] xs2=(object[])xs1[t1];
				Console.WriteLine("___Fields["+t1+"] Name="+xs2[0].ToString()+", Field type="+xs2[1].ToString()+", Width="+xs2[2].ToString()+", Decimals="+xs2[3].ToString());
			}

			Console.WriteLine("_arr[2]: Records");
			object[] xs3=(object[])xs[2];
			for(t1=0;t1<xs3.Length;t1++)
			{
				// Each record is a pair. Index 0 holds the attribute values, and index 1 holds
				// sections of [X,Y] coordinate pairs.
				object[] xs4=(object[])xs3[t1];
				Console.WriteLine("___Records["+t1+"]");
				object[] xs5=(object[])xs4[0];
				Console.WriteLine("______Attributes:");
				for(int t2=0;t2<xs5.Length;t2++)
				{
					Console.WriteLine("_________Attribute["+t2+"]="+xs5[t2].ToString());
				}
				object[] xs6=(object[])xs4[1];
				Console.WriteLine("______Sections:");
				for(int t2=0;t2<xs6.Length;t2++)
				{
					Console.WriteLine("_________Section["+t2+"]:");
					object[] xs8=(object[])xs6[t2];
					for(int t3=0;t3<xs8.Length;t3++)
					{
						object[] coor=(object[])xs8[t3];
						Console.WriteLine("____________Coordinate["+t3+"]: X="+coor[0].ToString()+", Y="+coor[1].ToString());
					}
				}
			}

			// Switches to format 1 and adds three step values before ISOPOLY2 uses them.
			s.SendRequestEx(netname,pw,id,"GISFORMAT",1);
			s.SendRequestEx(netname,pw,id,"STEPSADD",2);
			s.SendRequestEx(netname,pw,id,"STEPSADD",4);
			s.SendRequestEx(netname,pw,id,"STEPSADD",6);

			String shapename=null;

			_arr=(object[])s.SendRequestEx(netname,pw,id,"ISOPOLY2",2,true,0,0,0,0);

			// On a nonzero status code shapename stays null. The GETFILE below is sent in either
			// case, and its own result is checked with IsOK.
			if(s.StatusCode==0)
			{
				err=(int)_arr[0];
				shapename=(String)_arr[1];

				Console.WriteLine("");
				Console.WriteLine("IsoPoly2(2,TRUE,0,0,0,0)");
				Console.WriteLine("err="+err.ToString());
				Console.WriteLine("filename="+shapename.ToString());
			} else {
				Console.WriteLine("IsoPoly2 failed. "+s.StatusText);
			}
			// Mode 1 returns three byte arrays, written in order as .shp, .shx and .dbf.
			_arr=(object[])s.SendRequestEx(basename,pw,-1,"GETFILE",1,shapename);
			if(s.IsOK())
			{
				byte[] _vo=(byte[])_arr[0];
				byte[] _vo2=(byte[])_arr[1];
				byte[] _vo3=(byte[])_arr[2];
				FileStream _file=File.Create(shapename+".shp");
				_file.Write(_vo,0,_vo.Length);
				_file.Close();
				_file=File.Create(shapename+".shx");
				_file.Write(_vo2,0,_vo2.Length);
				_file.Close();
				_file=File.Create(shapename+".dbf");
				_file.Write(_vo3,0,_vo3.Length);
				_file.Close();

				Console.WriteLine("Got files back. Stored in {0}.*",shapename);
			}
			else
				Console.WriteLine("Error:"+s.StatusText);

			// Release the network again. Hey, it's just a DEMO.
			s.ReleaseStateEx(netname,pw,id);
			// Teardown
			t.Disconnect();
        }
	}
}

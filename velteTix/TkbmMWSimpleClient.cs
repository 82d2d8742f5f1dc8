/*
 * Wraps one request/response exchange over a transport behind SendRequest and SendRequestEx. Each
 * call copies the identity fields and arguments into the request stream and encodes it, then sends
 * a verification header followed by the body. It then reads a header-framed response into the
 * response stream and parses it. Token and StateID are updated from every parsed response header,
 * so state carries over from one call to the next. Both encoded bodies are emptied in a finally
 * block so the streams can be reused, and Transport must be assigned before the first call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;

namespace velteTix
{
public class TkbmMWSimpleClient : Component
{
    public const String Version = "1.00b";

    private TkbmMWCustomRequestStream FRequestStream;
    private TkbmMWCustomResponseStream FResponseStream;

    [Category("Identity"), Description("Used in combination with Password and Token to identify the caller for authorization and authentication.")]
    public String UserName;
    [Category("Identity"), Description("Used in combination with Username and Token to identify the caller for authorization and authentication.")]
    public String Password;
    [Category("Identity"), Description("Used in combination with Password and Token to identify the caller for authorization and authentication.")]
    public String Token;
    [Category("Identity"), Description("An optional descriptive information about where the client is placed in the world, seen from the clients perspective.")]
    public String Location;
    public String StatusText;
    public int StatusCode;
    [Category("State"), Description("Specify a state identifier or -1 if initializing a new stateful request or making a stateless request.")]
    public int StateID = -1;
    [Category("Transport"), Description("Specify the transport to use for communication.")]
    public TkbmMWCustomTransport Transport = null;

    public MemoryStream ResultStream
    {
        get
        {
            return this.FResponseStream.Stream;
        }
    }

    public MemoryStream RequestStream
    {
        get
        {
            return this.FRequestStream.Stream;
        }
    }

    public bool IsOK()
    {
        return this.StatusCode == 0;
    }

    public bool IsWarning()
    {
        // StatusCode holds the last parsed status. Nonzero statuses also make SendRequestEx throw,
        // so these checks are read after a caught exception.
        return this.StatusCode > 0;
    }

    public bool IsError()
    {
        return this.StatusCode < 0;
    }

    public TkbmMWSimpleClient()
        : base()
    {
        this.FRequestStream = new TkbmMWStandardRequestStream();
        this.FResponseStream = new TkbmMWStandardResponseStream();
    }

    public bool ReleaseStateEx(String AServiceName, String AServiceVersion, int AStateID)
    {
        // Cleared before the call, but SendRequestEx then sets StateID from the response header.
        if (AStateID == this.StateID)
            this.StateID = -1;

        // Rize server call to releasestate function of remote service.
        Object O = SendRequestEx(AServiceName, AServiceVersion, AStateID, "__RELEASESTATE", null);
        // True only when the server returns a boolean true; any other result gives false.
        if (O is bool)
            return (bool)O;
        else
            return false;
    }

    public bool ReleaseState(String AServiceName, String AServiceVersion)
    {
        return ReleaseStateEx(AServiceName, AServiceVersion, this.StateID);
    }

    public Object SendRequestEx(String AServiceName, String AServiceVersion, int AStateID, String AFunction, params Object[] AArgs)
    {

        try
        {

        // If a token is assigned, ignore username and password.
        if (this.Token != null && this.Token.Length > 0)
        {
            // Clears the client's own fields, so later calls also go without a username and
            // password.
            this.UserName = "";
            this.Password = "";
        }

        // Fill up the requeststream with data
        this.FRequestStream.ServiceName = AServiceName;
        this.FRequestStream.ServiceVersion = AServiceVersion;
        this.FRequestStream.Function = AFunction;
        this.FRequestStream.UserName = this.UserName;
        this.FRequestStream.Password = this.Password;
        this.FRequestStream.Token = this.Token;
        this.FRequestStream.Location = this.Location;
        this.FRequestStream.Args = AArgs;
        this.FRequestStream.StateID = AStateID;
        FRequestStream.WriteRequest();

        int i;
        byte[] B;
        // The header length is the encoded body size. The 24 header characters are plain ASCII,
        // narrowed to one byte each.
        String S = this.FRequestStream.GenerateVerificationHeader(FRequestStream.FDataStream.Length);
        char[] C = S.ToCharArray();
        B = new byte[C.Length];
        for (i = 0; i < C.Length; i++)
            B[i] = (byte)C[i];

        // Send the request
        this.Transport.BeginWrite();
        try
        {
            this.Transport.Write(B, 0, B.Length);
            this.Transport.WriteStream(FRequestStream.FDataStream);
        }
        finally
        {
            this.Transport.EndWrite();
        }

        this.Transport.BeginRead();
        int l;
        try
        {
            // Get and read response header
            l = (int)FResponseStream.GetVerificationHeader(this.Transport);
            if (l < 0)
                throw new Exception("Invalid verification header");
            // Reads in chunks of at most 64 KiB; a 150000-byte body takes 65536, 65536 and 18928.
            // A 0-byte read ends the loop with a shorter body.
            B = new byte[Math.Min(l, 65536)];
            int left = l;
            while (left > 0)
            {
                int n = this.Transport.Read(B, 0, Math.Min(left, B.Length));
                if (n <= 0)
                    break;
                this.FResponseStream.FDataStream.Write(B, 0, n);
                left -= n;
            }
        }
        finally
        {
            this.Transport.EndRead();
        }

        // Rewound so parsing starts at the transport header written by the server.
        this.FResponseStream.FDataStream.Seek(0,SeekOrigin.Begin);
        this.FResponseStream.ReadTransportStreamHeader();
        this.FResponseStream.ReadResponseHeader();
        this.StatusText = this.FResponseStream.StatusText;
        this.StatusCode = this.FResponseStream.StatusCode;
        // Copied before the status switch, so a failed call still updates Token and StateID.
        this.Token = this.FResponseStream.Token;
        this.StateID = FResponseStream.StateID;

        Object O = null;

        // Only 0 yields a result. The listed error codes throw with StatusText, and anything else,
        // positive warnings included, throws as unknown.
        switch (this.FResponseStream.StatusCode)
        {
            case -TkbmMWGlobal.ZENMEVIO_SYS_REDIRECT:
                throw new Exception("Redirected to: " + this.StatusText);
            case -TkbmMWGlobal.ZENMEVIO_ERR_EXCEPTION:
            case -TkbmMWGlobal.ZENMEVIO_ERR_ABORT:
            case -TkbmMWGlobal.ZENMEVIO_ERR_AUTHFAILED:
            case -TkbmMWGlobal.ZENMEVIO_ERR_SERVICENOTAVAIL:
            case -TkbmMWGlobal.ZENMEVIO_ERR_FUNCNOTAVAIL:
                throw new Exception(this.StatusText);
            case 0:
                O = this.FResponseStream.ReadResponse();
                break;
            default:
                throw new Exception("Unknown exception: " + this.StatusText);
        }
        return O;

        }
        finally
        {
            // SetLength(0) also moves Position to 0, so the next call writes both bodies from the
            // start. The request's side Stream is not cleared here.
            this.FRequestStream.FDataStream.SetLength(0);
            this.FResponseStream.FDataStream.SetLength(0);
        }
    }

    public Object  SendRequest(String AServiceName, String AServiceVersion, String AFunction, params Object[] AArgs)
    {
        return SendRequestEx(AServiceName, AServiceVersion, this.StateID, AFunction, AArgs);
    }
}
}

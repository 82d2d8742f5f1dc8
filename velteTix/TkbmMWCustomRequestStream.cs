/*
 * Lays out a request body and parses a response body using the byte encoders of the shared
 * transport stream. WriteRequest appends the transport header, the request header fields, the
 * argument count and each argument as a variant, and then the side stream. The response side
 * mirrors this: ReadResponseHeader runs after the transport header, and ReadResponse runs only
 * once the status is known. In each header method the field order is the wire layout.
 */
using System;

namespace velteTix
{
public class TkbmMWCustomRequestStream : velteTix.TkbmMWCustomTransportStream
{
    public String ServiceName;
    public String ServiceVersion;
    public String Function;
    public String UserName;
    public String Password;
    public String Token;
    public String Location;
    public Object[] Args;
    public Object Data;
    public String[] Attributes;
    public int StateID;

    /// <summary>
    /// The order here is the wire order, so a reader must take ServiceName first and the attribute
    /// strings last. A null Attributes goes out as a count of 0.
    /// </summary>
    public void WriteRequestHeader()
    {
        this.WriteString(ServiceName);
        this.WriteString(ServiceVersion);
        this.WriteString(Function);
        this.WriteString(UserName);
        this.WriteString(Password);
        this.WriteString(Token);
        this.WriteString(Location);
        this.WriteInteger(StateID);
        this.WriteVariant(Data);
        int atts;
        if (Attributes == null)
            atts = 0;
        else
            atts = Attributes.Length;
        this.WriteCount(atts);
        for (int n = 0; n < atts; n++)
            this.WriteString(Attributes[n]);
    }

    public void WriteRequest()
    {
        this.WriteTransportStreamHeader();
        this.WriteRequestHeader();

        // Write any variable arguments for the request.
        long l;
        int i;
        if (Args == null)
            l = 0;
        else
            l = Args.Length;
        this.WriteInteger(l);
        for (i = 0; i < l; i++)
            this.WriteVariant(Args[i]);

        // Write any stream as variable argument for the request.
        l = this.Stream.Length;
        // The length is written here, and WriteStream writes it again before the bytes. A 5-byte
        // stream therefore goes out as 5, then 5, then the bytes, while an empty one is just 0.
        this.WriteInteger(l);
        if (l > 0)
            this.WriteStream(this.Stream);
    }
}

public class TkbmMWCustomResponseStream : TkbmMWCustomTransportStream
{
    public int StatusCode;
    public String StatusText;
    public int InternalCode;
    public Object Data;
    public String Token;
    public int StateID;
    public String[] Attributes;

    public void ReadResponseHeader()
    {
        this.StatusCode = (int)this.ReadInteger();
        this.StatusText = this.ReadString();
        this.InternalCode = (int)this.ReadInteger();
        this.Token = this.ReadString();
        this.StateID = (int)this.ReadInteger();
        this.Data = this.ReadVariant();

        // This is a string comparison: a "101" stream carries no attribute block, while "102" and
        // later do.
        if (this.Version.CompareTo("102") >= 0)
        {
            int attc = this.ReadCount();
            // Each attribute needs at least its 4-byte length, so a count larger than the bytes
            // left is refused before any allocation.
            if (attc < 0 || attc > this.FDataStream.Length - this.FDataStream.Position)
                throw new Exception("Invalid data");
            Attributes = new String[attc];
            for (int n = 0; n < attc; n++)
                this.Attributes[n] = this.ReadString();
        }
    }

    public Object ReadResponse()
    {
        // Read variable results.

        Object O = this.ReadVariant();
        int l;
        l = this.ReadCount();
        // This count only marks whether a stream follows; ReadStream reads its own length.
        // The last response's stream is dropped first, so ResultStream holds only this one's.
        this.Stream.SetLength(0);
        if (l > 0)
        {
            // Read any stream for the variable arg.
            ReadStream(this.Stream);
            this.Stream.Position = 0;
        }

        return O;
    }
}
}

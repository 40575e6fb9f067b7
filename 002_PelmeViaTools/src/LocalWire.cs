/*
 * Frames each RemoteMessage as a 4-byte length in BitConverter's host byte order followed by its
 * serialized body; Read undoes Write, using Exact to gather bytes across partial reads.
 */
using System;
using System.IO;
using PelmeVia.Remote.Protocol;

namespace PelmeVia.Tools
{
internal static class LocalWire
{
public static void Write(Stream stream,RemoteMessage message)
{
byte[] body=RemoteMessageJson.Serialize(message);
byte[] size=BitConverter.GetBytes(body.Length);
stream.Write(size,0,size.Length);
stream.Write(body,0,body.Length);
stream.Flush();
}

public static RemoteMessage Read(Stream stream)
{
int length=BitConverter.ToInt32(Exact(stream,4),0);
// Rejects zero, negative and over 20 MiB lengths before allocating.
if(length<1||length>RemoteProtocolInfo.MaximumEncryptedFrameBytes)throw new InvalidDataException("Local message is invalid.");
return RemoteMessageJson.Deserialize(Exact(stream,length));
}

private static byte[] Exact(Stream stream,int length)
{
byte[] data=new byte[length];int offset=0;
while(offset<length)
{
int read=stream.Read(data,offset,length-offset);
// A zero read means the stream ended mid-frame, so truncation throws rather than returning a short
// buffer.
if(read<=0)throw new EndOfStreamException();
offset+=read;
}
return data;
}
}
}

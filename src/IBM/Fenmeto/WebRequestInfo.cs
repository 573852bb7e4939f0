using IBM.Fenmeto.DirectUpdate;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;

namespace IBM.Fenmeto
{    
    /// <summary>
    /// One pending request, with its listener, body and the callback id its response returns to.
    /// The callback id defaults to empty.
    /// </summary>
    class WebRequestInfo
    {
        public HttpWebRequest request;
        public HttpPostListener postListener;
        public String body;
        public String callbackid = "";

        // A direct update download: the response being read, the zip file written, the bytes on
        // disk before this request and after it, and the package it belongs to.
        public Stream ReadSourceStream;
        public Stream WriteDestinationStream;
        public long BytesRead;
        public long PrevBytesRead;
        public WLDirectUpdateListener Listener;
        public long ChecksumValue;
        public long PackedSz;
    }
}

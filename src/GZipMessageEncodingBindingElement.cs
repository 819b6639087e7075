using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace JiwaWebservice
{
    /// <summary>
    /// Wraps the web message encoding so that every response body is sent gzip compressed, and
    /// request bodies are read whether they come plain or gzip compressed.
    /// </summary>
    public class GZipMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        // message property holding the bytes of a response body that the encoder writes itself
        public const string RAW_BODY_PROPERTY = "GZipMessageEncodingRawBody";

        private readonly MessageEncodingBindingElement innerBindingElement;

        public GZipMessageEncodingBindingElement(MessageEncodingBindingElement innerBindingElement)
        {
            this.innerBindingElement = innerBindingElement;
        }

        // creates a response message whose body is the given bytes, sent with the content type
        // and the headers set on the outgoing response
        public static Message createRawResponseMessage(byte[] body, string contentType)
        {
            Message message = Message.CreateMessage(MessageVersion.None, null);
            message.Properties[RAW_BODY_PROPERTY] = body;
            HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
            responseProperty.Headers.Add(WebOperationContext.Current.OutgoingResponse.Headers);
            responseProperty.Headers[HttpResponseHeader.ContentType] = contentType;
            message.Properties[HttpResponseMessageProperty.Name] = responseProperty;
            return message;
        }

        public override MessageVersion MessageVersion
        {
            get { return innerBindingElement.MessageVersion; }
            set { innerBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new GZipMessageEncoderFactory(innerBindingElement.CreateMessageEncoderFactory());
        }

        public override BindingElement Clone()
        {
            return new GZipMessageEncodingBindingElement((MessageEncodingBindingElement)innerBindingElement.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return innerBindingElement.GetProperty<T>(context) ?? context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }
    }

    public class GZipMessageEncoderFactory : MessageEncoderFactory
    {
        private readonly MessageEncoderFactory innerFactory;
        private readonly MessageEncoder encoder;

        public GZipMessageEncoderFactory(MessageEncoderFactory innerFactory)
        {
            this.innerFactory = innerFactory;
            this.encoder = new GZipMessageEncoder(innerFactory.Encoder);
        }

        public override MessageEncoder Encoder { get { return encoder; } }

        public override MessageVersion MessageVersion { get { return innerFactory.MessageVersion; } }
    }

    public class GZipMessageEncoder : MessageEncoder
    {
        private readonly MessageEncoder innerEncoder;

        public GZipMessageEncoder(MessageEncoder innerEncoder)
        {
            this.innerEncoder = innerEncoder;
        }

        public override string ContentType { get { return innerEncoder.ContentType; } }

        public override string MediaType { get { return innerEncoder.MediaType; } }

        public override MessageVersion MessageVersion { get { return innerEncoder.MessageVersion; } }

        public override bool IsContentTypeSupported(string contentType)
        {
            return innerEncoder.IsContentTypeSupported(contentType);
        }

        public override T GetProperty<T>()
        {
            return innerEncoder.GetProperty<T>();
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            MemoryStream body = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count, false);
            return ReadMessage(body, int.MaxValue, contentType);
        }

        // reads a request body, decompressing it first when it starts with the gzip magic bytes
        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            MemoryStream body = new MemoryStream();
            stream.CopyTo(body);
            body.Position = 0;
            byte[] bytes = body.GetBuffer();
            Stream plainBody = body.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b ? (Stream)new GZipStream(body, CompressionMode.Decompress) : body;
            return innerEncoder.ReadMessage(plainBody, maxSizeOfHeaders, contentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            MemoryStream body = new MemoryStream();
            WriteMessage(message, body);
            byte[] buffer = bufferManager.TakeBuffer(messageOffset + (int)body.Length);
            Array.Copy(body.GetBuffer(), 0, buffer, messageOffset, (int)body.Length);
            return new ArraySegment<byte>(buffer, messageOffset, (int)body.Length);
        }

        // writes the response body gzip compressed: the bytes of a raw response message as they are,
        // every other message with a body as the inner encoder writes it. A message with no body
        // (an error reply that no handler made, sent without Content-Encoding) is left plain.
        public override void WriteMessage(Message message, Stream stream)
        {
            object rawBody;
            bool isRawMessage = message.Properties.TryGetValue(GZipMessageEncodingBindingElement.RAW_BODY_PROPERTY, out rawBody);
            if (!isRawMessage && message.IsEmpty)
            {
                innerEncoder.WriteMessage(message, stream);
                return;
            }
            using (GZipStream gzipStream = new GZipStream(stream, CompressionMode.Compress, true))
            {
                if (isRawMessage)
                {
                    gzipStream.Write((byte[])rawBody, 0, ((byte[])rawBody).Length);
                }
                else
                {
                    innerEncoder.WriteMessage(message, gzipStream);
                }
            }
        }
    }
}

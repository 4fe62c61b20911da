// Stand-in for the RPC server that the library talks to (not to be had): an HttpListener on 127.0.0.1 that
// hosts service objects under their contract name, answers plain JSON calls, the RSA handshake (magic int 3)
// and AES-encrypted calls (magic int 4). Sign-in is not rebuilt: any non-empty Authorization header passes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading.Tasks;
using Think.Binary;
using Think.Encryption;
using Think.Json;
using Think.Mapper;
using Think.RPC.Client;
using Think.RPC.Client.Primitives;
using Think.Strings;

namespace Stubs.Server
{
    public class RpcServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, (Type Contract, object Service)> _services = new Dictionary<string, (Type, object)>();
        private readonly IAsymmetricEncryption _master;
        private readonly IAsymmetricEncryption _rsa = new RSAEncryption();
        private readonly ISymmetricEncryption _aes = new AesEncryption();

        public RpcServer(int port, IAsymmetricEncryption master = null)
        {
            _master = master;
            _aes.Algorithm.Mode = CipherMode.CBC;
            _aes.Algorithm.Padding = PaddingMode.Zeros;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public RpcServer Host<T>(T service) where T : class
        {
            var name = typeof(T).GetCustomAttribute<ServiceContractAttribute>()?.Name;
            _services[String.IsNullOrEmpty(name) ? typeof(T).Name : name] = (typeof(T), service);
            return this;
        }

        public RpcServer Start()
        {
            _listener.Start();
            Task.Run(Listen);
            return this;
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string reply;

            try
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                    reply = Reply(context.Request, reader.ReadToEnd());
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException)
                    ex = ex.InnerException;

                if (ex is RemoteException remote)
                    context.Response.StatusCode = (int)remote.StatusCode;

                reply = SimpleJson.SerializeObject(new { exception = true, message = ex.Message });
            }

            var bytes = reply.ConvertStringToByteArray();
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Reply(HttpListenerRequest request, string body)
        {
            if (body.TrimStart().StartsWith("{"))
                return Invoke(request, body, false);

            using (var stream = new MemoryStream(Convert.FromBase64String(body)))
            {
                var magic = stream.ReadMagicInt();
                var data = stream.ReadMagicByteArray();

                if (magic == 3)
                    return Handshake(_master != null ? _master.Decrypt(data) : data);

                if (magic == 4)
                    return Invoke(request, _aes.Decrypt(data).ConvertByteArrayToString(), true);

                throw new NotSupportedException($"Unknown request kind {magic}.");
            }
        }

        private string Handshake(byte[] clientKey)
        {
            using (var client = new RSAEncryption(clientKey))
            using (var stream = new MemoryStream())
            {
                stream.WriteMagicByteArray(_rsa.PublicKey);
                stream.WriteMagicByteArray(_aes.Key);
                stream.WriteMagicByteArray(_aes.Salt);
                return Convert.ToBase64String(client.Encrypt(stream.ToArray()));
            }
        }

        private string Invoke(HttpListenerRequest request, string json, bool encrypted)
        {
            var call = ApiCall.FromJson(json);
            var (contract, service) = _services[request.Url.AbsolutePath.Trim('/')];
            var method = new[] { contract }.Concat(contract.GetInterfaces()).SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => (m.GetCustomAttribute<OperationContractAttribute>()?.Name ?? m.Name) == call.Method)
                ?? throw new MissingMethodException(contract.Name, call.Method);

            if ((method.IsDefined(typeof(RequiresAuthenticationAttribute)) || method.DeclaringType.IsDefined(typeof(RequiresAuthenticationAttribute)))
                && !method.IsDefined(typeof(AllowAnonymousAttribute))
                && String.IsNullOrEmpty(request.Headers["Authorization"]))
                throw new RpcAuthenticationException();

            var args = method.GetParameters()
                .Select(p => call.Arguments?.FirstOrDefault(a => a.Name == p.Name)?.Value.MapToType(p.ParameterType))
                .ToArray();
            var result = method.Invoke(service, args);
            var raw = method.IsDefined(typeof(RawResponseAttribute));
            var text = raw ? result?.ToString() : SimpleJson.SerializeObject(result);

            if (encrypted && !method.IsDefined(typeof(UnsecuredResponseAttribute)))
                return "X:" + Convert.ToBase64String(_aes.Encrypt(text.ConvertStringToByteArray()));

            return raw && !encrypted ? text : ":" + text;
        }

        public void Dispose()
        {
            _listener.Close();
            _rsa.Dispose();
            _aes.Dispose();
        }
    }
}

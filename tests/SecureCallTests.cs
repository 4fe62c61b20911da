/*
 * Runs encrypted calls through the secure service, with and without a master public key, against a
 * local test server. A server can be started with an RSA key pair whose public half is handed to
 * the client proxy. A recording inspector captures the raw replies, showing how the client behaves
 * when the server restarts with new keys. Unencrypted and raw methods on the same contract are
 * also checked.
 */
using System.Collections.Generic;
using Think.Encryption;
using Think.RPC.Client.Primitives;
using Xunit;

namespace Think.RPC.Client.Tests
{
    public class SecureCallTests
    {
        /// <summary>
        /// Stores every reply text passed to OnPreprocessResult; its other hooks return null.
        /// </summary>
        public class ReplyRecorder : IJsonRPCClientInspector
        {
            public List<string> Replies = new List<string>();
            public string OnPrepareCall(ApiCall call) => null;
            public IEnumerable<KeyValuePair<string, string>> GetRequestHeaders() => null;

            public object OnPreprocessResult(ApiCall call, string res)
            {
                Replies.Add(res);
                return null;
            }
        }

        [Fact]
        public void EncryptedCallsReturnResults()
        {
            using (var master = new RSAEncryption())
            using (Servers.Start(out var port, master))
            {
                var url = $"http://127.0.0.1:{port}/secure";
                var p = JsonRpcClientProxy.Create<ISecure>(url, JsonRpcClientProxy.RpcSecurity.Aes, master.PublicKey).Move(new Point { X = 1, Name = "a" }, 4);
                Assert.Equal((5, "a"), (p.X, p.Name));
                Assert.Equal(9, JsonRpcClientProxy.Create<ISecure>(url, secure: true, master: master.PublicKey).Move(new Point { X = 2 }, 7).X);

                var withoutMaster = JsonRpcClientProxy.Create<ISecure>(url, secure: true);
                // Without the master key, Move fails with a client exception while Clear still
                // answers.
                Assert.Throws<JsonRpcClientProxy.JsonRpcClientException>(() => withoutMaster.Move(new Point(), 1));
                Assert.Equal(3, withoutMaster.Clear(2));
            }
        }

        [Fact]
        public void NewServerKeysLeadToASecondHandshake()
        {
            var recorder = new ReplyRecorder();
            // Not in a using block, because the server is disposed partway through to force new
            // keys.
            var server = Servers.Start(out var port);
            var secure = JsonRpcClientProxy.Create<ISecure>($"http://127.0.0.1:{port}/secure", secure: true, inspector: recorder);
            Assert.Equal(2, secure.Move(new Point { X = 1 }, 1).X);
            server.Dispose();

            using (Servers.Start(port))
            {
                Assert.Equal(3, secure.Move(new Point { X = 1 }, 2).X);
            }

            // Three replies reach the inspector: the first Move, the refusal sent after the
            // restart, and the retried Move.
            Assert.Equal(3, recorder.Replies.Count);
            Assert.StartsWith("{\"exception\":true,\"message\":\"Invalid JSON string:", recorder.Replies[1]);
        }

        [Fact]
        public void UnsecuredAndRawMethodsComeBackRight()
        {
            using (Servers.Start(out var port))
            {
                var secure = JsonRpcClientProxy.Create<ISecure>($"http://127.0.0.1:{port}/secure", secure: true);
                Assert.Equal("ABC", secure.Plain("abc"));
                Assert.Equal("<abc>", secure.Raw("abc"));
            }
        }
    }
}

/*
 * Checks the three inspector hooks of JsonRpcClientProxy against a live stub server: one that sees
 * and rewrites calls and results, one that edits the generated proxy source, and one that renews
 * the Authorization header. Each test starts its own server on a free port and disposes it at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Think.Json;
using Think.RPC.Client.Primitives;
using Xunit;

namespace Think.RPC.Client.Tests
{
    public class InspectorTests
    {
        public class CallInspector : IJsonRPCClientInspector
        {
            public List<ApiCall> Calls = new List<ApiCall>();

            /// <summary>
            /// Rewrites only Add: b (Arguments[1]) becomes 40, so Add(1, 2) reaches the server as 1
            /// + 40 and returns 41; other methods get null and go out unchanged.
            /// </summary>
            public string OnPrepareCall(ApiCall call)
            {
                Calls.Add(call);

                if (call.Method != "Add")
                    return null;

                call.Arguments[1].Value = 40;
                return SimpleJson.SerializeObject(call);
            }

            /// <summary>
            /// A non-null value replaces the server's reply, so Twice(2) yields 99 instead of 4.
            /// </summary>
            public object OnPreprocessResult(ApiCall call, string res) => call.Method == "Twice" ? 99L : null;

            /// <summary>
            /// This header is what lets Secret pass the stub server's check in the first test.
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> GetRequestHeaders() => new[] { new KeyValuePair<string, string>("Authorization", "Bearer t") };
        }

        [ServiceContract(Name = "calc")]
        public interface IEcho
        {
            [OperationContract] string Hello(string name);
        }

        public class CodeInspector : SecureCallTests.ReplyRecorder, IJsonRPCClientCodeInspector
        {
            public string Code;

            public string OnCodeInspection(Type type, string code)
            {
                Code = code;
                // The proxy is compiled from the returned text, so Hello("x") gives Hello x!
                // rather than Hello x.
                return code.Replace("return res.ToString();", "return res.ToString() + \"!\";");
            }
        }

        public class AuthInspector : SecureCallTests.ReplyRecorder, IJsonRPCClientAuthInspector
        {
            public List<string> Received = new List<string>();
            public IDictionary<string, string> Headers;

            /// <summary>
            /// Hello goes out with no header, so null is recorded and Bearer 1 returned; Secret
            /// then goes out with Bearer 1 and passes, which is why Received ends as null, Bearer
            /// 1.
            /// </summary>
            public string OnAuthHeaderReceived(IDictionary<string, string> responseHeaders, string currentAuthHeaderValue)
            {
                Headers = responseHeaders;
                Received.Add(currentAuthHeaderValue);
                return "Bearer " + Received.Count;
            }
        }

        [Fact]
        public void InspectorSeesAndShapesTheCall()
        {
            using (Servers.Start(out var port))
            {
                var url = $"http://127.0.0.1:{port}/calc";
                var inspector = new CallInspector();
                var calc = JsonRpcClientProxy.Create<ICalc>(url, secure: false, inspector: inspector);

                Assert.Equal(41, calc.Add(1, 2));
                Assert.Equal(("Add", url, "a,b"), (inspector.Calls[0].Method, inspector.Calls[0].Uri, String.Join(",", inspector.Calls[0].Arguments.Select(a => a.Name))));
                Assert.Equal("secret", calc.Secret());
                Assert.Equal(99, calc.Twice(2));
            }
        }

        [Fact]
        public void CodeInspectorReplacesTheGeneratedSource()
        {
            using (Servers.Start(out var port))
            {
                var inspector = new CodeInspector();
                var echo = JsonRpcClientProxy.Create<IEcho>($"http://127.0.0.1:{port}/calc", secure: false, inspector: inspector);

                Assert.Contains("public System.String Hello(System.String name)", inspector.Code);
                Assert.Equal("Hello x!", echo.Hello("x"));
            }
        }

        [Fact]
        public void AuthorizationIsSentAndRenewed()
        {
            using (Servers.Start(out var port))
            {
                var url = $"http://127.0.0.1:{port}/calc";
                Assert.Equal("secret", JsonRpcClientProxy.Create<ICalc>(url, secure: false, authHeaderValue: "Bearer a").Secret());
                // Without any header the stub server refuses Secret, and the client raises
                // JsonRpcClientException with the message Unauthorized.
                Assert.Equal("Unauthorized", Assert.Throws<JsonRpcClientProxy.JsonRpcClientException>(() => JsonRpcClientProxy.Create<ICalc>(url, secure: false).Secret()).Message);

                var inspector = new AuthInspector();
                var calc = JsonRpcClientProxy.Create<ICalc>(url, secure: false, inspector: inspector);
                Assert.Equal("Hello x", calc.Hello("x"));
                Assert.Equal("secret", calc.Secret());
                Assert.Equal(new[] { null, "Bearer 1" }, inspector.Received);
                Assert.NotEmpty(inspector.Headers);
            }
        }
    }
}

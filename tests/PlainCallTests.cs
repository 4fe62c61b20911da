/*
 * Exercises the JSON-RPC client's parsing, proxy creation and calls against a local test server,
 * without encryption. Each test that talks to a server starts one through Servers.Start, which
 * hands back a free port, and disposes it when the test ends. Typed proxies built from contract
 * interfaces are checked across many value kinds, and dynamic proxies across named arguments and
 * error objects. Remote failures are checked as exceptions or as status replies.
 */
using System;
using System.Linq;
using System.Net;
using Think.RPC.Client.Primitives;
using Xunit;

namespace Think.RPC.Client.Tests
{
    public class PlainCallTests
    {
        [Fact]
        public void FromJsonReadsMethodAndArguments()
        {
            // The integer 1 comes back as a long, so the expected sequence holds 1L and not 1.
            var call = ApiCall.FromJson("{\"m\":\"Add\",\"p\":[{\"n\":\"a\",\"v\":1},{\"n\":\"b\",\"v\":\"x\"}]}");
            Assert.Equal("Add", call.Method);
            Assert.Equal(new object[] { "a", 1L, "b", "x" }, call.Arguments.SelectMany(a => new[] { a.Name, a.Value }));

            // An argument list under the key "a" is read too, and an entry without "v" still
            // yields its name.
            Assert.Equal("c", ApiCall.FromJson("{\"m\":\"M\",\"a\":[{\"n\":\"c\"}]}").Arguments.Single().Name);
            // JSON that is not an object gives null rather than an exception.
            Assert.Null(ApiCall.FromJson("[1,2]"));
        }

        [Fact]
        public void StringToObjectRefusesTypesThatCannotConvert()
        {
            // typeof(string) does not implement the converter interface; NoDefaultConverter does,
            // but has only a constructor that takes an argument.
            Assert.Throws<ArgumentException>(() => new StringToObjectAttribute(typeof(string)));
            Assert.Throws<ArgumentException>(() => new StringToObjectAttribute(typeof(NoDefaultConverter)));
        }

        public class NoDefaultConverter : IStringConverter<int>
        {
            public NoDefaultConverter(int value) { }
            public int Convert(object input) => 0;
        }

        public interface INotContract { }

        [Fact]
        public void CreateRefusesWhatIsNotAServiceContractInterface()
        {
            // A plain interface and the class Calc are both refused, while IRoot yields a proxy
            // that implements it.
            Assert.Throws<InvalidOperationException>(() => JsonRpcClientProxy.Create<INotContract>("http://127.0.0.1:1/x", secure: false));
            Assert.Throws<InvalidOperationException>(() => JsonRpcClientProxy.Create<Calc>("http://127.0.0.1:1/x", secure: false));
            Assert.IsAssignableFrom<IRoot>(JsonRpcClientProxy.Create<IRoot>("http://127.0.0.1:1/x", secure: false));
        }

        [Fact]
        public void TypedProxyCarriesEveryKindOfValue()
        {
            using (Servers.Start(out var port))
            {
                var calc = JsonRpcClientProxy.Create<ICalc>($"http://127.0.0.1:{port}/calc", secure: false);
                var id = Guid.NewGuid();
                // The static counter is read first, so the check below holds whatever other tests
                // have already reset.
                var resets = Calc.Resets;

                calc.Reset();
                Assert.Equal(resets + 1, Calc.Resets);
                Assert.Equal(5, calc.Add(2, 3));
                Assert.False(calc.Not(true));
                Assert.Equal(id, calc.Same(id));
                Assert.Equal(Color.Blue, calc.Next(Color.Green));
                Assert.Equal(4, calc.Half(8));
                // A null value for a nullable parameter comes back as null.
                Assert.Null(calc.Half(null));
                var p = calc.Move(new Point { X = 1, Name = "p", Color = Color.Green, Id = id }, 2);
                // Id is nullable on Point, so .Value unwraps it for the tuple comparison.
                Assert.Equal((3, "p", Color.Green, id), (p.X, p.Name, p.Color, p.Id.Value));
                Assert.Equal(new[] { 0, 1 }, calc.Line(2).Select(x => x.X));
                Assert.Equal(new[] { "a", "b" }, calc.Words("a b"));
                Assert.Equal(new[] { 1, 2, 3 }, calc.Range(3));
                // The reply reverses the input: {id, Empty} comes back as {Empty, id}.
                Assert.Equal(new[] { Guid.Empty, id }, calc.Ids(new[] { id, Guid.Empty }));
                Assert.Equal(new[] { Color.Blue, Color.Red }, calc.Reverse(new[] { Color.Red, Color.Blue }));
                Assert.Equal(1, calc.Subtract(3, 2));
                Assert.Equal(8, calc.Twice(4));
                Assert.Equal("Hello x", calc.Hello("x"));
            }
        }

        [Fact]
        public void HostAndAddressOverloadsReachTheContractName()
        {
            using (Servers.Start(out var port))
            {
                // These overloads take a host or address and a port but no path, yet still reach
                // the running services.
                Assert.Equal(3, JsonRpcClientProxy.Create<ICalc>("127.0.0.1", (ushort)port).Add(1, 2));
                Assert.Equal(3, JsonRpcClientProxy.Create<ICalc>(IPAddress.Loopback, (ushort)port, secure: false).Add(1, 2));
                Assert.Equal("open", JsonRpcClientProxy.Create<IVault>(IPAddress.Loopback, (ushort)port, JsonRpcClientProxy.RpcSecurity.None).Open());
            }
        }

        [Fact]
        public void DynamicProxyTakesNamedArgumentsOnly()
        {
            using (Servers.Start(out var port))
            {
                // With no contract type the reply keeps its JSON number type, so 3 + 4 comes back
                // as 7L.
                dynamic calc = JsonRpcClientProxy.Create($"http://127.0.0.1:{port}/calc");
                Assert.Equal(7L, calc.Add(a: 3, b: 4));
                // Positional arguments have no names to send, so the call is refused before
                // anything goes out.
                var ex = Assert.Throws<InvalidOperationException>(() => { calc.Add(3, 4); });
                Assert.Equal("Please use named arguments.", ex.Message);
            }
        }

        [Fact]
        public void RemoteErrorsReachTheCaller()
        {
            using (Servers.Start(out var port))
            {
                var calc = JsonRpcClientProxy.Create<ICalc>($"http://127.0.0.1:{port}/calc", secure: false);
                // A typed call turns the server's exception reply into a client exception that
                // keeps both the message and the raw reply text.
                var ex = Assert.Throws<JsonRpcClientProxy.JsonRpcClientException>(() => calc.Fail("boom"));
                Assert.Equal("boom", ex.Message);
                Assert.Equal("{\"exception\":true,\"message\":\"boom\"}", ex.SourceData);

                // A dynamic call does not throw on a refused call; it returns an object carrying
                // isError and the status code.
                dynamic denied = ((dynamic)JsonRpcClientProxy.Create($"http://127.0.0.1:{port}/calc")).Secret();
                Assert.True(denied.isError);
                Assert.Equal(401L, denied.status);
            }
        }

        [Fact]
        public void ServerHonoursContractAttributesAndRemoteStatus()
        {
            using (Servers.Start(out var port))
            {
                dynamic vault = JsonRpcClientProxy.Create($"http://127.0.0.1:{port}/IVault");
                Assert.Equal("open", vault.Open());
                Assert.Equal(401L, vault.Locked().status);
                Assert.Equal(403L, vault.Forbid().status);
            }
        }

        [Fact]
        public void StringToObjectConvertsTheReply()
        {
            using (Servers.Start(out var port))
            {
                var calc = JsonRpcClientProxy.Create<ICalc>($"http://127.0.0.1:{port}/calc", secure: false);
                // Unique drops the repeated "b", but its order is not fixed, so the result is
                // sorted before comparing.
                Assert.Equal(new[] { "a", "b" }, calc.Unique("b a b").OrderBy(x => x));
            }
        }
    }
}

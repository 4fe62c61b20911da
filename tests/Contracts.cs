/*
 * Gives the client tests their contracts, data types and a single Calc that implements all of
 * them, plus a helper that starts the stub RpcServer on a free loopback port. That one Calc is
 * hosted under three paths: calc and secure from the ServiceContract names, and IVault from the
 * interface's type name, as it sets none. ICalc reaches Hello and Twice only through IMiddle and
 * IRoot, so those calls work because the server also searches inherited interfaces. Tests run one
 * at a time, so the static Resets counter is never bumped by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using Stubs.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Think.RPC.Client.Tests
{
    /// <summary>
    /// Values are Red 0, Green 1 and Blue 2; the stub server writes them as these numbers, and
    /// Next(Blue) gives 3, which names no member.
    /// </summary>
    public enum Color
    {
        Red,
        Green,
        Blue
    }

    [DataContract]
    public class Point
    {
        [DataMember]
        public int X { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Color Color { get; set; }

        [DataMember]
        public Guid? Id { get; set; }
    }

    /// <summary>
    /// Expects the parsed reply to be a sequence, else the cast throws; the stub server writes a
    /// HashSet as a JSON array, each item becomes its string and duplicates collapse.
    /// </summary>
    public class SetConverter : IStringConverter<HashSet<string>>
    {
        public HashSet<string> Convert(object input)
        {
            return new HashSet<string>(((IEnumerable<object>)input).Select(x => x.ToString()));
        }
    }

    [ServiceContract]
    public interface IRoot
    {
        [OperationContract]
        string Hello(string name);
    }

    [ServiceContract]
    public interface IMiddle : IRoot
    {
        [OperationContract]
        int Twice(int x);
    }

    [ServiceContract(Name = "calc")]
    public interface ICalc : IMiddle
    {
        [OperationContract] void Reset();
        [OperationContract] int Add(int a, int b);
        [OperationContract] bool Not(bool b);
        [OperationContract] Guid Same(Guid id);
        [OperationContract] Color Next(Color color);
        [OperationContract] int? Half(int? x);
        [OperationContract] Point Move(Point p, int dx);
        [OperationContract] Point[] Line(int n);
        [OperationContract] string[] Words(string text);
        [OperationContract] int[] Range(int n);
        [OperationContract] Guid[] Ids(Guid[] ids);
        [OperationContract] Color[] Reverse(Color[] colors);
        /// <summary>
        /// The wire name is Minus, not Subtract, because the server matches the operation's Name
        /// before the method name; Minus(5, 3) returns 2.
        /// </summary>
        [OperationContract(Name = "Minus")] int Subtract(int a, int b);
        [OperationContract] void Fail(string message);
        /// <summary>
        /// Needs a non-empty Authorization header on the stub server, which otherwise throws
        /// RpcAuthenticationException.
        /// </summary>
        [OperationContract, RequiresAuthentication] string Secret();
        [OperationContract, StringToObject(typeof(SetConverter))] HashSet<string> Unique(string text);
    }

    /// <summary>
    /// The attribute on the interface covers its methods, as the server also checks the declaring
    /// type; Open and Forbid opt out with AllowAnonymous, so only Locked needs the header.
    /// </summary>
    [ServiceContract, RequiresAuthentication]
    public interface IVault
    {
        [OperationContract, AllowAnonymous] string Open();
        [OperationContract] string Locked();
        [OperationContract, AllowAnonymous] void Forbid();
    }

    [ServiceContract(Name = "secure")]
    public interface ISecure
    {
        [OperationContract] Point Move(Point p, int dx);
        [OperationContract, UnsecuredRequest] int Clear(int x);
        /// <summary>
        /// An encrypted call still gets ':' plus plain JSON back instead of 'X:' cipher text.
        /// </summary>
        [OperationContract, UnsecuredResponse] string Plain(string text);
        /// <summary>
        /// The reply is the result's ToString text, not JSON: Raw("a") sends &lt;a&gt; with no
        /// quotes and no prefix on a plain call, and 'X:' cipher text when the call came encrypted.
        /// </summary>
        [OperationContract, RawResponse] string Raw(string text);
    }

    public class Calc : ICalc, IVault, ISecure
    {
        public static int Resets;
        public string Hello(string name) => "Hello " + name;
        public int Twice(int x) => 2 * x;
        public void Reset() => Resets++;
        public int Add(int a, int b) => a + b;
        public bool Not(bool b) => !b;
        public Guid Same(Guid id) => id;
        public Color Next(Color color) => color + 1;
        public int? Half(int? x) => x / 2;
        public Point Move(Point p, int dx) => new Point { X = p.X + dx, Name = p.Name, Color = p.Color, Id = p.Id };
        /// <summary>
        /// n = 3 gives X of 0, 1 and 2, all Blue with null Name and Id; a negative n throws from
        /// Enumerable.Range.
        /// </summary>
        public Point[] Line(int n) => Enumerable.Range(0, n).Select(i => new Point { X = i, Color = Color.Blue }).ToArray();
        /// <summary>
        /// Splits on single spaces and keeps empty entries, so "a  b" gives a, an empty string and
        /// b.
        /// </summary>
        public string[] Words(string text) => text.Split(' ');
        public int[] Range(int n) => Enumerable.Range(1, n).ToArray();
        public Guid[] Ids(Guid[] ids) => ids.Reverse().ToArray();
        public Color[] Reverse(Color[] colors) => colors.Reverse().ToArray();
        public int Subtract(int a, int b) => a - b;
        public void Fail(string message) => throw new InvalidOperationException(message);
        public string Secret() => "secret";
        public HashSet<string> Unique(string text) => new HashSet<string>(text.Split(' '));
        public string Open() => "open";
        public string Locked() => "locked";
        public void Forbid() => throw new RpcAuthorizationException("no", new[] { "admin" });
        public int Clear(int x) => x + 1;
        public string Plain(string text) => text.ToUpper();
        public string Raw(string text) => "<" + text + ">";
    }

    public static class Servers
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick a free port; the listener is stopped at once so the
        /// HttpListener can take that port.
        /// </summary>
        public static RpcServer Start(out int port, Think.Encryption.IAsymmetricEncryption master = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return Start(port, master);
        }

        public static RpcServer Start(int port, Think.Encryption.IAsymmetricEncryption master = null)
        {
            var calc = new Calc();
            return new RpcServer(port, master).Host<ICalc>(calc).Host<IVault>(calc).Host<ISecure>(calc).Start();
        }
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using Stubs.Server;
using Think.RPC.Client;

namespace Example
{
    [DataContract]
    public class Greeting
    {
        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public int Length { get; set; }
    }

    [ServiceContract(Name = "greeter")]
    public interface IGreeter
    {
        [OperationContract]
        Greeting Greet(string name);

        [OperationContract]
        int Add(int a, int b);
    }

    public class Greeter : IGreeter
    {
        public Greeting Greet(string name)
        {
            var text = "Hello, " + name + "!";
            return new Greeting { Text = text, Length = text.Length };
        }

        public int Add(int a, int b)
        {
            return a + b;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (new RpcServer(port).Host<IGreeter>(new Greeter()).Start())
            {
                var url = $"http://127.0.0.1:{port}/greeter";

                var greeter = JsonRpcClientProxy.Create<IGreeter>(url, secure: false);
                var greeting = greeter.Greet("typed proxy");
                Console.WriteLine($"typed:     {greeting.Text} ({greeting.Length} characters), 2 + 3 = {greeter.Add(2, 3)}");

                dynamic proxy = JsonRpcClientProxy.Create(url);
                Console.WriteLine($"dynamic:   {proxy.Greet(name: "dynamic proxy").Text}, 4 + 5 = {proxy.Add(a: 4, b: 5)}");

                var secure = JsonRpcClientProxy.Create<IGreeter>(url, secure: true);
                Console.WriteLine($"encrypted: {secure.Greet("encrypted call").Text}");
            }
        }
    }
}

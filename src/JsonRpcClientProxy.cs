/*
 * Builds client proxies for JSON-RPC services reached over HTTP. The Create<T> overloads turn a
 * ServiceContract interface into C# source, compile it, and cache the resulting type; that type's
 * constructor wraps a dynamic JsonRpcClientBase, and each interface method forwards to it with
 * named arguments. JsonRpcClientBase.Call reads per-method attributes from the remote type and
 * runs a key handshake on first need when security is enabled. It then serializes and optionally
 * encrypts the request, sends it through Ask, and unwraps and parses the reply. The generated
 * method body converts the dynamic result into the declared return type using code chosen by
 * GetReturnConvert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.Http;
using System.ServiceModel;
using Think.Compiler;
using Think.Json;
using Think.Mapper;
using Think.Reflection;
using Think.RPC.Client.Primitives;
using Think.Strings;
using Think.Encryption;
using System.Linq.Expressions;
using Think.Binary;
using System.Net;
using System.Reflection;

namespace Think.RPC.Client
{
    /// <summary>
    /// Holds two process-wide caches shared by every Create&lt;T&gt; call, so later calls for the
    /// same interface reuse the compiled proxy type and its constructor delegate instead of
    /// generating and compiling again.
    /// </summary>
    public class JsonRpcClientProxy
    {
        /// <summary>
        /// None sends plain JSON and creates no keys. Aes makes the client create an RSA key pair
        /// and run a handshake that returns the server key, AES key and salt, after which request
        /// payloads are encrypted with AES.
        /// </summary>
        public enum RpcSecurity
        {
            None,
            Aes
        }

        /// <summary>
        /// Maps a ServiceContract interface to its compiled proxy type; an entry is written only
        /// after a compile yields a type implementing that interface.
        /// </summary>
        private static readonly IDictionary<Type, Type> _proxyCache = new ConcurrentDictionary<Type, Type>();
        /// <summary>
        /// Maps a compiled proxy type to a compiled expression that calls its six-argument
        /// constructor, so Create&lt;T&gt; avoids reflection-based activation each time.
        /// </summary>
        private static ConcurrentDictionary<Type, Func<string,RpcSecurity, byte[], Type, IJsonRPCClientInspector, string, object>> _creatorsCache = new ConcurrentDictionary<Type, Func<string, RpcSecurity, byte[], Type, IJsonRPCClientInspector, string, object>>();

        /// <summary>
        /// Returns the untyped dynamic client itself; the generated proxy constructors call this to
        /// get the object they forward every interface method to. Members are resolved at run time,
        /// so any method name invoked on it becomes a remote call.
        /// </summary>
        public static object Create(string url, RpcSecurity secure = RpcSecurity.None, byte[] master = null, Type remoteType = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null)
        {
            return new JsonRpcClientBase(url, secure, master, remoteType, inspector, authHeaderValue);
        }

        /// <summary>
        ///     Create proxy for given types.
        /// 
        ///     Example: JsonRpcClientProxy.Create&lt;IHelloService>("localhost", 4444, false);
        /// </summary>
        /// <typeparam name="T">Interface you want to use</typeparam>
        /// <param name="host">Hostname</param>
        /// <param name="port">Port of target service</param>
        /// <param name="secure">Use encrypted connection</param>
        /// <param name="master">RSA public key as DER structure</param>
        /// <param name="name">ServiceContract name</param>
        /// <param name="inspector">Instance implementing <see cref="IJsonRPCClientInspector"/> received Request and Result</param>
        /// <param name="authHeaderValue">Value of Authorization header to send with the request</param>
        /// <returns></returns>
        public static T Create<T>(string host, ushort port, bool secure = false, byte[] master = null, string name = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null, bool ssl = false) where T : class
        {
            return JsonRpcClientProxy
                .Create<T>(
                    String.Format("http{0}://{1}:{2}/{3}",
                        ssl ? "s" : String.Empty,
                        host,
                        port,
                        name ?? typeof(T).GetCustomAttributes(typeof(ServiceContractAttribute), true).Cast<ServiceContractAttribute>().FirstOrDefault().NullOr(a => a.Name.IsNullOrEmpty(() => typeof(T).Name), typeof(T).Name)
                    ),
                    secure: secure ? RpcSecurity.Aes : RpcSecurity.None,
                    master: master,
                    inspector: inspector,
                    authHeaderValue: authHeaderValue
                );
        }

        /// <summary>
        ///     Create proxy for given types.
        /// 
        ///     Example: JsonRpcClientProxy.Create&lt;IHelloService>("localhost", 4444, false);
        /// </summary>
        /// <typeparam name="T">Interface you want to use</typeparam>
        /// <param name="ip">IPv4 address</param>
        /// <param name="port">Port of target service</param>
        /// <param name="secure">Use encrypted connection</param>
        /// <param name="master">RSA public key as DER structure</param>
        /// <param name="name">ServiceContract name</param>
        /// <param name="inspector">Instance implementing <see cref="IJsonRPCClientInspector"/> received Request and Result</param>
        /// <param name="authHeaderValue">Value of Authorization header to send with the request</param>
        /// <returns></returns>
        public static T Create<T>(IPAddress ip, ushort port, bool secure = false, byte[] master = null, string name = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null, bool ssl = false) where T : class
        {
            return JsonRpcClientProxy
                .Create<T>(
                    String.Format("http{0}://{1}:{2}/{3}",
                        ssl ? "s" : String.Empty,
                        ip,
                        port,
                        name ?? typeof(T).GetCustomAttributes(typeof(ServiceContractAttribute), true).Cast<ServiceContractAttribute>().FirstOrDefault().NullOr(a => a.Name.IsNullOrEmpty(() => typeof(T).Name), typeof(T).Name)
                    ),
                    secure: secure ? RpcSecurity.Aes : RpcSecurity.None,
                    master: master,
                    inspector: inspector,
                    authHeaderValue: authHeaderValue
                );
        }

        /// <summary>
        ///     Create proxy for given types.
        /// 
        ///     Example: JsonRpcClientProxy.Create&lt;IHelloService>("localhost", 4444, false);
        /// </summary>
        /// <typeparam name="T">Interface you want to use</typeparam>
        /// <param name="ip">IPv4 address</param>
        /// <param name="port">Port of target service</param>
        /// <param name="secure">Secure level of connection</param>
        /// <param name="master">RSA public key as DER structure</param>
        /// <param name="name">ServiceContract name</param>
        /// <param name="inspector">Instance implementing <see cref="IJsonRPCClientInspector"/> received Request and Result</param>
        /// <param name="authHeaderValue">Value of Authorization header to send with the request</param>
        /// <returns></returns>
        public static T Create<T>(IPAddress ip, ushort port, RpcSecurity secure = RpcSecurity.None, byte[] master = null, string name = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null, bool ssl = false) where T : class
        {
            // Takes the security level directly instead of a bool, so no mapping to RpcSecurity is
            // done here.
            return JsonRpcClientProxy
                .Create<T>(
                    String.Format("http{0}://{1}:{2}/{3}",
                        ssl ? "s" : String.Empty,
                        ip,
                        port,
                        name ?? typeof(T).GetCustomAttributes(typeof(ServiceContractAttribute), true).Cast<ServiceContractAttribute>().FirstOrDefault().NullOr(a => a.Name.IsNullOrEmpty(() => typeof(T).Name), typeof(T).Name)
                    ),
                    secure: secure,
                    master: master,
                    inspector: inspector,
                    authHeaderValue: authHeaderValue
                );
        }

        /// <summary>
        ///     Create proxy for given types.
        /// 
        ///     Example: JsonRpcClientProxy.Create&lt;IHelloService>("http://localhost:4444/", false);
        /// </summary>
        /// <typeparam name="T">Interface you want to use</typeparam>
        /// <param name="url">Complete URL to service</param>
        /// <param name="secure">Use encrypted connection</param>
        /// <param name="master">RSA public key as DER structure</param>
        /// <param name="name">ServiceContract name</param>
        /// <param name="inspector">Instance implementing <see cref="IJsonRPCClientInspector"/> received Request and Result</param>
        /// <param name="authHeaderValue">Value of Authorization header to send with the request</param>
        /// <returns></returns>
        public static T Create<T>(string url, bool secure = false, byte[] master = null, string name = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null) where T : class
        {
            // Maps the bool flag to a security level (true becomes Aes, false None) and defers to
            // the RpcSecurity overload, which does the real work.
            return Create<T>(url,
                secure ? RpcSecurity.Aes : RpcSecurity.None,
                master,
                name,
                inspector,
                authHeaderValue);
        }

        /// <summary>
        ///     Create proxy for given types.
        /// 
        ///     Example: JsonRpcClientProxy.Create&lt;IHelloService>("http://localhost:4444/", false);
        /// </summary>
        /// <typeparam name="T">Interface you want to use</typeparam>
        /// <param name="url">Complete URL to service</param>
        /// <param name="secure">Secure level of connection</param>
        /// <param name="master">RSA public key as DER structure</param>
        /// <param name="name">ServiceContract name</param>
        /// <param name="inspector">Instance implementing <see cref="IJsonRPCClientInspector"/> received Request and Result</param>
        /// <param name="authHeaderValue">Value of Authorization header to send with the request</param>
        /// <returns></returns>
        public static T Create<T>(string url, RpcSecurity secure = RpcSecurity.None, byte[] master = null, string name = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null) where T : class
        {
            // Only interfaces carrying ServiceContract are accepted, because the generator
            // implements the type as an interface and reads operation attributes from it. A class
            // or an unmarked interface throws before any code is built.
            if (!typeof(T).IsInterface || !typeof(T).GetCustomAttributes(typeof(ServiceContractAttribute), true).Any())
                throw new InvalidOperationException("You can create proxy only for ServiceContract interfaces.");

            Type type;

            // On a cache miss the source is generated and compiled. On a hit the code inspector is
            // not consulted, so source replacement only applies to creations that compile.
            if (!_proxyCache.TryGetValue(typeof(T), out type))
            {
                var code = GenerateCode<T>();

                // An inspector that also implements IJsonRPCClientCodeInspector may rewrite the
                // generated source before compilation; a null return keeps the generated code.
                var codeInspector = inspector as IJsonRPCClientCodeInspector;

                if (codeInspector != null)
                {
                    var newCode = codeInspector.OnCodeInspection(typeof(T), code);

                    if (newCode != null) code = newCode;
                }

                // CompileCode stores the type in the cache itself, and it throws if compilation
                // reported errors without producing a type.
                type = CompileCode<T>(code);
            }

            if (type != null)
            {
                // The creator takes the same six arguments as the generated constructor. typeof(T)
                // is passed as the remote type so Call can read method attributes from the
                // interface.
                var creator = CreateCreator(type);

                if(creator == null)
                    return (T)Activator.CreateInstance(type, url, secure, master, typeof(T), inspector, authHeaderValue);

                return (T)creator(url, secure, master, typeof(T), inspector, authHeaderValue);
            }

            // Reached only when compilation produced no type and logged no errors; the caller then
            // gets null.
            return default(T);
        }

        /// <summary>
        /// Compiles a single source file against the assemblies of the listed types, which supply
        /// the proxy, mapper, JSON, IPAddress and interface definitions the generated code refers
        /// to. It then loads the returned bytes and looks up the proxy class by its hashed name.
        /// </summary>
        private static Type CompileCode<T>(string code) where T : class
        {
            Type type = null;
            var errors = new List<string>();
            var types = new List<Type> { typeof(JsonRpcClientProxy), typeof(TypeMapper), typeof(SimpleJson), typeof(IPAddress), typeof(T) };

            // The callback gathers only Error-level messages; other levels are dropped and never
            // reach the exception text.
            var bytes = new Compiler.Compiler().Compile(new[] { code }, types, (l, m) =>
            {
                if (l == LogLevel.Error)
                    errors.Add(m);
            });

            if (bytes != null)
            {
                // The type name must match the one GenerateCode wrote: this class's namespace plus
                // JsonRpcProxy_ plus the hex SHA-1 of T's full name. Hashing gives a stable,
                // identifier-safe suffix for any interface name, including nested or generic ones.
                type = Assembly.Load(bytes).GetTypeImplementingInterface(String.Format("{0}.JsonRpcProxy_{1}", typeof(JsonRpcClientProxy).Namespace, SHA1.HashData(Encoding.UTF8.GetBytes(typeof(T).FullName ?? string.Empty)).ConvertByteArrayToHexString()), typeof(T));

                if (type != null)
                    _proxyCache[typeof(T)] = type;
            }

            // Errors are raised only when no type was found; if the bytes loaded and the type
            // resolved, logged errors are ignored.
            if (type == null && errors.Any())
                throw new InvalidProgramException(String.Join(Environment.NewLine, errors));

            return type;
        }

        /// <summary>
        /// Emits the proxy class source in three parts: a header with the field, constructor and
        /// Dispose, then one method per OperationContract member, then the closing braces appended
        /// at the end.
        /// </summary>
        private static string GenerateCode<T>() where T : class
        {
            var sb = new StringBuilder();
            
            var ns = typeof(TypeMapper).Namespace;
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(typeof(T).FullName ?? string.Empty));
            

            // Nested type names use '+' in reflection but '.' in C#, hence the Replace on the
            // interface name. The generated constructor signature must match the six types
            // CreateCreator looks for, in that order, or creation fails with
            // InvalidProgramException.
            sb.Append(
                $@"using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using {ns};

namespace {typeof(JsonRpcClientProxy).Namespace}
{{
    public class JsonRpcProxy_{hash.ConvertByteArrayToHexString()} : {(typeof(T).FullName?.Replace("+",".") ?? String.Empty)}, IDisposable
    {{
        private dynamic _proxy;

        public dynamic DynamicProxy {{ get {{ return _proxy; }} }}

        public JsonRpcProxy_{hash.ConvertByteArrayToHexString()}(string uri, JsonRpcClientProxy.RpcSecurity secure, byte[] master, Type remoteType, {typeof(IJsonRPCClientInspector).FullName} inspector, string authHeaderValue)
        {{
            _proxy = {typeof(JsonRpcClientProxy).FullName}.Create(uri, secure, master, remoteType, inspector, authHeaderValue);
        }}

        public void Dispose()
        {{
            if (_proxy != null)
                ((IDisposable)_proxy).Dispose();
        }}"
            );

            // Walks T and every interface it inherits. Only T's own interfaces are enqueued, but
            // Type.GetInterfaces already returns the whole inherited set flattened, so one level
            // reaches all of them without repeats.
            var types = new Queue<Type>();
            types.Enqueue(typeof(T));
            
            while (types.Count > 0)
            {
                var type = types.Dequeue();
                if (type == typeof(T)) type.GetInterfaces().ToList().ForEach(x => types.Enqueue(x));

                // Each method marked OperationContract becomes a public method with the same
                // signature. Its body calls the dynamic proxy by the contract Name when set, or by
                // the method name otherwise, and passes each parameter as a named argument, which
                // Call requires. Example: Add(int a, int b) with contract name "sum" becomes
                // this._proxy.sum(a: a, b: b). Any exception except JsonRpcClientException is
                // wrapped in one that names the method.
                type.GetMethods().Where(m => m.GetCustomAttributes(typeof(OperationContractAttribute), true).Any()).ToList().ForEach(m =>
                {
                    sb.Append(
                        $@"

        public {GetReturnType(m)} {m.Name}({String.Join(", ", m.GetParameters().Select(p => $"{p.ParameterType.ToGenericTypeString()} {p.Name}").ToArray())})
        {{
            try
            {{
                {GetReturnVar(m)}this._proxy.{m.GetCustomAttributes(typeof(OperationContractAttribute), true).Cast<OperationContractAttribute>().FirstOrDefault().NullOr(a => a.Name.IsNullOrEmpty(() => m.Name), m.Name)}({String.Join(", ", m.GetParameters().Select(p => String.Format("{0}: {1}", p.Name, p.Name)).ToArray())});{GetReturnConvert(m)}
            }}
            catch (JsonRpcClientProxy.JsonRpcClientException) {{ throw; }}
            catch (Exception ex)
            {{
                throw new JsonRpcClientProxy.JsonRpcClientException(""Error returnung result of method '{m.Name}'"", null, ex);
            }}
        }}"
                    );
                });
            }

            // Closes the class and namespace opened in the header.
            sb.Append("\n    }\n}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a delegate that calls the proxy type's constructor taking (string, RpcSecurity,
        /// byte[], Type, IJsonRPCClientInspector, string). The lambda is built from expression
        /// parameters, compiled once per type and cached. A type without that exact constructor
        /// throws InvalidProgramException.
        /// </summary>
        private static Func<string, RpcSecurity, byte[], Type, IJsonRPCClientInspector, string, object> CreateCreator(Type type)
        {
            if (_creatorsCache.ContainsKey(type))
                return _creatorsCache[type];

            var p1 = System.Linq.Expressions.Expression.Parameter(typeof(string), "url");
            var p2 = System.Linq.Expressions.Expression.Parameter(typeof(RpcSecurity), "secure");
            var p3 = System.Linq.Expressions.Expression.Parameter(typeof(byte[]), "master");
            var p4 = System.Linq.Expressions.Expression.Parameter(typeof(Type), "remoteType");
            var p5 = System.Linq.Expressions.Expression.Parameter(typeof(IJsonRPCClientInspector), "inspector");
            var p6 = System.Linq.Expressions.Expression.Parameter(typeof(string), "authHeaderValue");
            var args = new Type[] { p1.Type, p2.Type, p3.Type, p4.Type, p5.Type, p6.Type };
            var ctor = type.GetConstructor(args);

            // TryAdd keeps the first delegate if two threads build one at the same time; the final
            // read returns whichever was stored.
            if (ctor != null)
                _creatorsCache.TryAdd(type, System.Linq.Expressions.Expression.Lambda<Func<string, RpcSecurity, byte[], Type, IJsonRPCClientInspector, string, object>>(System.Linq.Expressions.Expression.New(ctor, p1, p2, p3, p4, p5, p6), p1, p2, p3, p4, p5, p6).Compile());
            else
                throw new InvalidProgramException("Unable to find correct constructor of proxy.");

            return _creatorsCache[type];
        }

        /// <summary>
        /// void is returned literally; every other type is rendered through ToGenericTypeString.
        /// </summary>
        private static string GetReturnType(MethodInfo m)
        {
            if (m.ReturnType == typeof(void))
                return "void";

            return m.ReturnType.ToGenericTypeString();
        }

        /// <summary>
        /// Void methods discard the dynamic result; others capture it in res for the conversion
        /// code that GetReturnConvert appends right after the call.
        /// </summary>
        private static string GetReturnVar(MethodInfo m)
        {
            if (m.ReturnType == typeof(void))
                return String.Empty;

            return "var res = ";
        }

        /// <summary>
        /// Chooses the source snippet that turns the dynamic res into the declared return type.
        /// Checks run in order and the first match wins: StringToObject attribute, enum, string,
        /// Guid, IConvertible, DataContract type, then the same kinds of tests on an array's
        /// element type. If nothing matches, res is returned unchanged.
        /// </summary>
        private static string GetReturnConvert(MethodInfo m)
        {
            if (m.ReturnType == typeof(void))
                return String.Empty;

            var rType = m.ReturnType;

            // Prefix that guards against a null res: a non-nullable value type returns its default
            // instance (0 for int, Guid.Empty for Guid), and anything else returns null.
            var def = !ReflectionHelper.IsNullableType(rType) && m.ReturnType.IsValueType ?
$@"

                if (res == null)
                    return ({GetReturnType(m)})Activator.CreateInstance(typeof({GetReturnType(m)}));

                " :
@"

                if (res == null)
                    return null;

                ";

            // Nullable<X> is unwrapped to X, so int? is converted like int while the null guard
            // above still returns null.
            if (ReflectionHelper.IsNullableType(rType))
                rType = rType.GetGenericArguments().First();

            // A StringToObject attribute names a converter type that is constructed with no
            // arguments and whose Convert receives res; it overrides every other rule.
            var stringToObject = m.GetCustomAttributes(true).FirstOrDefault(x => x is StringToObjectAttribute) as StringToObjectAttribute;
            if (stringToObject != null)
                return def + "return new " + (stringToObject.Type.FullName?.Replace("+", ".") ?? String.Empty) + "().Convert(res);";

            // Enums arrive as numbers, so res is cast to int and then to the enum. Example: for a
            // return type Ns.Color the snippet is return (Ns.Color)(int)res;.
            if (rType.IsEnum)
                return def + "return (" + (rType.FullName?.Replace("+", ".") ?? String.Empty) + ")(int)res;";

            if (rType == typeof(string))
                return def + "return res.ToString();";

            // Unparsable text yields Guid.Empty rather than an exception.
            if (rType == typeof(Guid))
                return def + @"Guid parsedGuid; 

                if (System.Guid.TryParse(res.ToString(), out parsedGuid))
                    return parsedGuid;

                return System.Guid.Empty;";

            if (rType == typeof(Guid?))
                return def + @"Guid parsedGuid; 

                if (System.Guid.TryParse(res.ToString(), out parsedGuid))
                    return parsedGuid;

                return null;";

            // Types such as int, double, bool or DateTime go through Convert.ChangeType, so a
            // numeric res of another width or kind is returned as the declared type.
            if (rType != typeof(string) && ReflectionHelper.ImplementsInterface(rType, typeof(IConvertible)))
                return def + "return System.Convert.ChangeType(res, typeof(" + (rType.FullName?.Replace("+", ".") ?? String.Empty) + "));";

            var isArray = rType.IsArray;
            // DataContract classes are built from the deserialized object by property mapping.
            var dataContr = rType.GetCustomAttributes(typeof(System.Runtime.Serialization.DataContractAttribute), true).Any();

            if (dataContr)
                return String.Format("{0}return (res as object).MapByProperty<{1}>();", def, (rType.FullName?.Replace("+", ".") ?? String.Empty));

            // From here on rType is the element type for arrays and the type itself otherwise,
            // with Nullable unwrapped again, so int?[] is tested as int.
            rType = (rType.IsArray ? rType.GetElementType() : rType) ?? rType;
            if (ReflectionHelper.IsNullableType(rType))
                rType = rType.GetGenericArguments().First();

            dataContr = rType.GetCustomAttributes(typeof(System.Runtime.Serialization.DataContractAttribute), true).Any();

            // Collections of DataContract items are mapped item by item. ToArray is appended only
            // when the declared type is an array, so other enumerable return types receive the
            // mapped sequence as is.
            if (dataContr)
                return String.Format("{0}return (res as IEnumerable<dynamic>).MapEnumerableByProperty<{1}>(){2};", def, (rType.FullName?.Replace("+", ".") ?? String.Empty), isArray ? ".ToArray()" : String.Empty);

            // The string, Guid, enum and IConvertible element cases read res as a JsonArray and
            // end with ToArray. Example: int[] reaches the IConvertible case and becomes a Select
            // of Convert.ChangeType(item, typeof(System.Int32)), cast to System.Int32 and
            // collected with ToArray.
            if (rType == typeof(string))
                return def + "return ((" + typeof(JsonArray).FullName + ")res).Select(item => item.ToString()).ToArray();";

            if (rType == typeof(Guid))
                return def + "return ((" + typeof(JsonArray).FullName + @")res).Select(item => System.Guid.Parse(item.ToString())).ToArray();";

            if (rType.IsEnum)
                return $"{def}return (({typeof(JsonArray).FullName})res).Select(item => System.Convert.ChangeType(item, typeof(int))).Cast<{(rType.FullName?.Replace("+" , ".") ?? String.Empty)}>().ToArray();";

            if (rType.ImplementsInterface(typeof(IConvertible)))
                return $"{def}return (({typeof(JsonArray).FullName})res).Select(item => System.Convert.ChangeType(item, typeof({(rType.FullName?.Replace("+", ".") ?? String.Empty)}))).Cast<{(rType.FullName?.Replace("+", ".") ?? String.Empty)}>().ToArray();";

            // Anything unmatched is returned as the raw deserialized value, converted to the
            // declared type only by the dynamic return statement.
            return def + "return res;";
        }

        /// <summary>
        /// Raised for remote errors and for failures inside generated proxy methods. SourceData
        /// carries the payload that came with the error, such as the HTTP body or the full response
        /// text.
        /// </summary>
        [Serializable]
        public class JsonRpcClientException : Exception
        {
            public string SourceData { get; private set; }

            public JsonRpcClientException(string message, string orgData) : base(message)
            {
                this.SourceData = orgData;
            }

            public JsonRpcClientException(string message, string orgData, Exception innerException) : base(message, innerException)
            {
                this.SourceData = orgData;
            }
        }

        /// <summary>
        /// Plain copy of what the dynamic binder supplies, so Call can be invoked directly and
        /// re-invoked with the same data when it retries after a failed key exchange.
        /// </summary>
        public class JsonRPCInvokeMemberBinder
        {
            public string Member { get; set; }
            public CallInfo CallInfo { get; set; }
            public Type ReturnType { get; set; }
            public bool IgnoreCase { get; set; }
            public object[] Arguments { get; set; }
        }

        /// <summary>
        /// Dynamic client holding the state for one proxy instance: the URI, the current
        /// Authorization value and the key objects. The server key is set by the first encrypted
        /// call and cleared when the server cannot read a request, so the next encrypted call
        /// negotiates again.
        /// </summary>
        private class JsonRpcClientBase : DynamicObject, IDisposable
        {
            private IJsonRPCClientInspector _inspector;

            /// <summary>
            /// Server RSA public key from the handshake; null means the next encrypted call must
            /// negotiate first.
            /// </summary>
            private IAsymmetricEncryption _encryptionServer;
            /// <summary>
            /// Client RSA key pair created per instance whenever security is enabled; it decrypts
            /// handshake replies and non-AES responses.
            /// </summary>
            private IAsymmetricEncryption _encryptionRsaClient;
            private ISymmetricEncryption _encryptionAes;
            /// <summary>
            /// Optional RSA public key given by the caller, used only to encrypt the client's
            /// public key before it is sent.
            /// </summary>
            private IAsymmetricEncryption _master;

            /// <summary>
            /// Interface whose method attributes decide, per call, whether the request is encrypted
            /// and whether the raw response text is returned.
            /// </summary>
            private Type _remoteType;
            private RpcSecurity _secure;

            private string _uri;
            /// <summary>
            /// May be replaced after any response by an auth inspector, so later requests send the
            /// updated value.
            /// </summary>
            private string _authHeaderValue;

            public JsonRpcClientBase(string uri, RpcSecurity secure = RpcSecurity.None, byte[] master = null, Type remoteType = null, IJsonRPCClientInspector inspector = null, string authHeaderValue = null)
            {
                this._uri = uri;
                this._remoteType = remoteType;
                this._secure = secure;

                this._authHeaderValue = authHeaderValue;

                this._inspector = inspector;

                // With None no key objects are created, and every encryption branch in Call is
                // skipped because _encryptionRsaClient stays null.
                if (secure != RpcSecurity.None)
                {
                    this._encryptionRsaClient = new RSAEncryption();

                    if (master != null)
                        this._master = new RSAEncryption(publicKey: master);

                    // Key and salt stay unset until the handshake fills them in.
                    if (secure == RpcSecurity.Aes)
                    {
                        _encryptionAes = new AesEncryption();
                        _encryptionAes.Algorithm.Mode = CipherMode.CBC;
                        _encryptionAes.Algorithm.Padding = PaddingMode.Zeros;
                    }
                }
            }

            /// <summary>
            /// Every dynamic member call becomes a remote call. It always reports success, so
            /// failures surface only as exceptions from Call.
            /// </summary>
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                var data = new JsonRPCInvokeMemberBinder()
                {
                    Member = binder.Name,
                    CallInfo = binder.CallInfo,
                    ReturnType = binder.ReturnType,
                    IgnoreCase = binder.IgnoreCase,
                    Arguments = args
                };

                // The result is whatever Call returns: the parsed JSON value, the raw response
                // string, or null.
                result = Call(data);

                return true;
            }

            /// <summary>
            /// Runs one remote call. It resolves method attributes, negotiates keys if needed,
            /// builds and possibly encrypts the payload, sends it, then unwraps and parses the
            /// reply. If the server could not read an encrypted request, it retries once through
            /// recursion.
            /// </summary>
            public object Call(JsonRPCInvokeMemberBinder binder)
            {
                var encryptRequest = true;
                var acceptRawResult = false;
                // Records whether this call started without a server key. If a call that began
                // this way still gets an 'Invalid JSON string:' error, it rethrows instead of
                // retrying, which ends the recursion.
                var serverNegotiation = (_encryptionServer == null);

                OperationContractAttribute remoteAttr = null;

                try
                {
                    if (_remoteType != null)
                    {
                        // The binder's member is the name the generated proxy used, which may be
                        // the contract Name rather than the C# method name. If no method has that
                        // name, methods are searched for an OperationContract whose Name matches,
                        // and that contract's Name is later sent as the remote method.
                        MethodInfo remoteMethod = _remoteType.GetMethod(binder.Member);
                        if (remoteMethod == null)
                        {
                            var methodAndAttr = _remoteType.GetMethods()
                                .Select(x =>
                                    new
                                    {
                                        Method = x, Contract = x.GetCustomAttributes(typeof(OperationContractAttribute), true)
                                                                .FirstOrDefault() as OperationContractAttribute
                                    }).FirstOrDefault(x => x.Contract != null && x.Contract.Name == binder.Member);

                            if (methodAndAttr != null)
                            {
                                remoteMethod = methodAndAttr.Method;
                                remoteAttr = methodAndAttr.Contract;
                            }
                        }
                        else
                        {
                            remoteAttr = remoteMethod.GetCustomAttributes(typeof(OperationContractAttribute), true).FirstOrDefault() as OperationContractAttribute;
                        }

                        if (remoteMethod != null)
                        {
                            // UnsecuredRequest sends the payload as plain text even on a secured
                            // client; RawResponse makes Call return the response string without
                            // JSON parsing.
                            encryptRequest = !remoteMethod.GetCustomAttributes(typeof(UnsecuredRequestAttribute), true).Any();
                            acceptRawResult = remoteMethod.GetCustomAttributes(typeof(RawResponseAttribute), true).Any();
                        }
                    }
                }
                catch (AmbiguousMatchException)
                {
                    // Overloaded methods make GetMethod ambiguous. The call then keeps the
                    // defaults (encrypted request, parsed result) and sends the binder's member
                    // name.
                    encryptRequest = true;
                }

                // The handshake runs only for an encrypted request on a secured client with no
                // server key yet, so an unsecured first call does not negotiate.
                if (encryptRequest && _encryptionRsaClient != null && _encryptionServer == null)
                {
                    using (var handshakeStream = new MemoryStream())
                    {
                        // The handshake frame opens with its own leading int, distinct from those
                        // of the request frames written below, followed by the client public key.
                        handshakeStream.WriteMagicInt(3);

                        //We have some master public key so we can send our public key encrypted
                        if (_master != null)
                            handshakeStream.WriteMagicByteArray(_master.Encrypt(_encryptionRsaClient.PublicKey));
                        else
                            handshakeStream.WriteMagicByteArray(_encryptionRsaClient.PublicKey);

                        // Sent as a POST with a base64 body; the reply is base64 text encrypted
                        // with the client's public key.
                        var serverKey = Convert.FromBase64String(Ask(null, _uri, Convert.ToBase64String(handshakeStream.ToArray()), null, "application/json", null));

                        if (_secure == RpcSecurity.Aes)
                        {
                            // In AES mode the decrypted reply holds three byte arrays read in this
                            // order: server public key, AES key, AES salt.
                            using (var respStream = new MemoryStream(_encryptionRsaClient.Decrypt(serverKey)))
                            {
                                serverKey = respStream.ReadMagicByteArray();
                                _encryptionAes.Key = respStream.ReadMagicByteArray();
                                _encryptionAes.Salt = respStream.ReadMagicByteArray();
                            }
                        }
                        else
                        {
                            // Without AES, the decrypted reply is the server key alone.
                            serverKey = _encryptionRsaClient.Decrypt(serverKey);
                        }

                        // A stored server key marks the client as negotiated for later calls until
                        // a parse failure clears it.
                        _encryptionServer = new RSAEncryption(serverKey);
                    }
                }

                var callInfo = binder.CallInfo;

                // Every argument must be named. Example: proxy.Add(a: 1, b: 2) has two names for
                // two arguments and passes; proxy.Add(1, 2) has zero names for two arguments and
                // throws. A call with no arguments passes because both counts are zero.
                if (callInfo.ArgumentNames.Count != (binder.Arguments?.Length ?? 0))
                    throw new InvalidOperationException("Please use named arguments.");

                // Arguments are paired with names by position. Unsecure is true whenever there is
                // no AES object or the method opts out, which leaves the payload as plain JSON.
                var call = new ApiCall()
                {
                    Method = remoteAttr?.Name ?? binder.Member,
                    Arguments = binder.Arguments?.Select((a, i) => new ApiCallArguments() { Name = callInfo.ArgumentNames[i], Value = a}).ToArray(),
                    Unsecure = _encryptionAes == null || !encryptRequest,
                    Uri = _uri
                };

                string ask = null;

                if (_inspector != null)
                    ask = _inspector.OnPrepareCall(call);

                // A null or empty inspector result falls back to serializing the ApiCall.
                if (String.IsNullOrEmpty(ask))
                    ask = SimpleJson.SerializeObject(call);

                // Wrapping happens only when the call is not marked unsecure and a server key
                // exists; the framed bytes are then base64-encoded into the body.
                if (!call.Unsecure.GetValueOrDefault() && _encryptionRsaClient != null && _encryptionServer != null)
                {
                    using (var reqStream = new MemoryStream())
                    {
                        if (_secure == RpcSecurity.Aes)
                        {
                            // AES frame: a leading int, then the payload encrypted with the
                            // negotiated AES key.
                            reqStream.WriteMagicInt(4);

                            if (encryptRequest && _encryptionAes != null)
                                reqStream.WriteMagicByteArray(_encryptionAes.Encrypt(ask.ConvertStringToByteArray()));
                            else
                                reqStream.WriteMagicByteArray(ask.ConvertStringToByteArray());
                        }
                        else
                        {
                            // Non-AES frame: a leading int, then the client public key (encrypted
                            // with the master key when one is set), then the payload encrypted
                            // with the server's RSA key.
                            reqStream.WriteMagicInt(2);

                            if (_master != null)
                                reqStream.WriteMagicByteArray(_master.Encrypt(_encryptionRsaClient.PublicKey));
                            else
                                reqStream.WriteMagicByteArray(_encryptionRsaClient.PublicKey);

                            if (encryptRequest)
                                reqStream.WriteMagicByteArray(_encryptionServer.Encrypt(ask.ConvertStringToByteArray()));
                            else
                                reqStream.WriteMagicByteArray(ask.ConvertStringToByteArray());
                        }

                        ask = Convert.ToBase64String(reqStream.ToArray());
                    }
                }

                // A body is sent unless the HTTP method is GET. Headers, content type and Accept
                // come from the ApiCall, and the client URI is used when the call has none.
                var response = Ask(call.HttpMethod, call.Uri ?? this._uri, (call.HttpMethod != "GET" ? ask : null), call.Headers, call.ContentType, call.Accept);

                // Reply text starting with '{', '[' or ':' is treated as plain; anything else on a
                // negotiated client is base64 ciphertext, optionally prefixed with 'X:'. Example:
                // 'X:AbC=' becomes 'AbC=' before decoding. A leading ':' marks plain text and is
                // stripped.
                if (_encryptionRsaClient != null && _encryptionServer != null && !response.StartsWith("{") && !response.StartsWith("[") && !response.StartsWith(":"))
                {
                    if (response.StartsWith("X:"))
                        response = response.Substring(2);

                    if (_secure == RpcSecurity.Aes)
                        response = _encryptionAes.Decrypt(Convert.FromBase64String(response)).ConvertByteArrayToString();
                    else
                        response = _encryptionRsaClient.Decrypt(Convert.FromBase64String(response)).ConvertByteArrayToString();
                }
                else if (response.StartsWith(":"))
                {
                    response = response.Substring(1);
                }

                // Raw-response methods get the text after unwrapping, before any error checks or
                // parsing.
                if (acceptRawResult)
                    return response;

                dynamic result;
                // An empty or whitespace-only reply returns null without parsing.
                if (response != null && response.Trim().IsNotNullOrEmpty())
                {
                    try
                    {
                        // A non-null result from the inspector's preprocess hook replaces normal
                        // JSON parsing.
                        result = _inspector == null
                            ? SimpleJson.DeserializeObject(response)
                            : (_inspector.OnPreprocessResult(call, response) ??
                               SimpleJson.DeserializeObject(response));

                        // HTTP error replies wrapped by Ask are thrown here only when a remote
                        // type is known, with the status name as message and the body as
                        // SourceData.
                        if (_remoteType != null && ((result is IDictionary<string, object> && result.isError) ?? false))
                            throw new JsonRpcClientException(result.code, result.data);

                        // A server-reported exception is thrown unless its message shows the
                        // server could not parse the request and this call did not negotiate. In
                        // that case the stale server key is dropped and Call re-runs, negotiating
                        // again when the request is encrypted.
                        if ((result is IDictionary<string, object> && result.exception) ?? false)
                        {
                            if (result.message == null || !result.message.StartsWith("Invalid JSON string:") || serverNegotiation)
                                throw new JsonRpcClientException(result.message, response);

                            _encryptionServer.Dispose();
                            _encryptionServer = null;

                            result = Call(binder);
                        }
                    }
                    catch (System.Runtime.Serialization.SerializationException ex)
                    {
                        // Same retry rule when the response itself fails JSON parsing with that
                        // message.
                        if (!ex.Message.StartsWith("Invalid JSON string:") || serverNegotiation)
                            throw;
                        _encryptionServer.Dispose();
                        _encryptionServer = null;

                        result = Call(binder);
                    }

                }
                else
                {
                    return null;
                }

                return result;
            }

            /// <summary>
            /// Sends one HTTP request synchronously with a new HttpClient and returns the body
            /// text. The verb defaults to POST; GET, DEL or DELETE, and PUT, in any case, switch
            /// it, and any other value stays POST.
            /// </summary>
            private string Ask(string method, string uri, string value, IEnumerable<KeyValuePair<string, string>> headers,
                string contentType, string accept)
            {
                string response = null;

                using (var client = new HttpClient())
                {
                    var httpMessage = new HttpRequestMessage();
                    httpMessage.RequestUri = new Uri(uri);
                    httpMessage.Method = HttpMethod.Post;

                    // Headers are added in order: Accept, Authorization, inspector headers, then
                    // call headers. Headers.Add validates names and values, so content headers
                    // such as Content-Type must go through contentType instead.
                    if (!String.IsNullOrEmpty(accept))
                        httpMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(accept));

                    if (!String.IsNullOrEmpty(_authHeaderValue))
                        httpMessage.Headers.TryAddWithoutValidation("Authorization", _authHeaderValue);

                    if (_inspector != null)
                    {
                        var reqHeaders = _inspector.GetRequestHeaders();

                        if (reqHeaders != null)
                            foreach (var kvp in reqHeaders)
                                httpMessage.Headers.Add(kvp.Key, kvp.Value);
                    }

                    if (headers != null)
                        foreach (var kvp in headers)
                            httpMessage.Headers.Add(kvp.Key, kvp.Value);

                    // No content is attached for a null or empty value, so GET calls send no body;
                    // the content type defaults to application/json.
                    if (!string.IsNullOrEmpty(value))
                        httpMessage.Content = new StringContent(value, Encoding.UTF8, contentType ?? "application/json");

                    switch (method?.ToUpper())
                    {
                        case "GET":
                            httpMessage.Method = HttpMethod.Get;
                            break;
                        case "DEL":
                        case "DELETE":
                            httpMessage.Method = HttpMethod.Delete;
                            break;
                        case "PUT":
                            httpMessage.Method = HttpMethod.Put;
                            break;
                        default:
                            break;
                    }

                    // Blocks on the send and on the body read. Response headers reach the auth
                    // inspector before the status is checked, so an updated Authorization value is
                    // kept even from an error reply.
                    using (var result = client.SendAsync(httpMessage).Result)
                    {
                        response = result.Content.ReadAsStringAsync().Result;
                        NotifyAuthHeaderReceived(FlattenHeaders(result.Headers, result.Content?.Headers));

                        // Status 400 and above becomes a JSON object with isError, data (the
                        // original body), code (the status name) and status, which Call
                        // recognises. Example: a 404 with body 'missing' yields code 'NotFound'
                        // and data 'missing'.
                        if (result.StatusCode >= HttpStatusCode.BadRequest)
                            response = SimpleJson.SerializeObject(new { isError = true, data = response, code = result.StatusCode.ToString(), status = result.StatusCode });
                    }
                }

                return response;
            }

            /// <summary>
            /// Merges header collections into one case-insensitive map, joining multiple values
            /// with ', '. Null sets are skipped, and a later set overwrites an earlier one on the
            /// same name, so content headers win over response headers.
            /// </summary>
            private static Dictionary<string, string> FlattenHeaders(params IEnumerable<KeyValuePair<string, IEnumerable<string>>>[] headerSets)
            {
                var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var headerSet in headerSets)
                {
                    if (headerSet == null)
                        continue;
                    foreach (var kvp in headerSet)
                        flat[kvp.Key] = string.Join(", ", kvp.Value);
                }
                return flat;
            }

            private void NotifyAuthHeaderReceived(IDictionary<string, string> responseHeaders)
            {
                // Only inspectors implementing IJsonRPCClientAuthInspector are asked; a null or
                // empty return keeps the current Authorization value.
                if (!(_inspector is IJsonRPCClientAuthInspector authInspector))
                    return;

                var updated = authInspector.OnAuthHeaderReceived(responseHeaders, _authHeaderValue);

                if (!string.IsNullOrEmpty(updated))
                    _authHeaderValue = updated;
            }

            /// <summary>
            /// Releases every key object held; the generated proxy's Dispose forwards here through
            /// its dynamic field.
            /// </summary>
            public void Dispose()
            {
                if (_encryptionRsaClient != null)
                    _encryptionRsaClient.Dispose();

                _encryptionServer?.Dispose();
                _encryptionAes?.Dispose();
                _master?.Dispose();
            }
        }
    }
}

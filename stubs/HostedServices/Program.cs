/*
 * Stand-in for the remote services the connector (002) calls: its own sign-in, update, app,
 * account and community services and the public ones it reads. None of them can be reached here,
 * so this one program answers for all of them on one local port. The connector, started with the
 * setting LANRONOR_HOSTED_SERVICES=http://127.0.0.1:<port>, sends https://HOST/PATH?QUERY to
 * http://127.0.0.1:<port>/HOST/PATH?QUERY; the first path segment names the host whose routes
 * answer. Its state lives in the data folder named on the command line (Store): what the
 * connector posts is kept there, and what it serves comes from there.
 *   HostedServices.exe <data folder> [port]      (port 35820 when none is given)
 */
using System.Net;
using System.Reflection;

namespace HostedServices
{
    /// <summary>
    /// Marks a static method <c>Task M(Exchange)</c> as the answer to a method and address, written
    /// as "HOST/PATH"; a path ending in <c>*</c> takes every path under it. Method "*" takes any.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(string method, string address)
        {
            Method = method;
            Address = address;
        }

        public string Method { get; }
        public string Address { get; }
    }

    internal static class Program
    {
        public const int DefaultPort = 35820;

        private static readonly List<(RouteAttribute Route, Func<Exchange, Task> Handler)> Routes = FindRoutes();

        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: HostedServices.exe <data folder> [port]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : DefaultPort;
            Store.Open(args[0]);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Hosted services stand-in listening on http://127.0.0.1:" + port + "/ with data in " + Store.Root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                _ = Task.Run(() => ServeAsync(context));
            }
        }

        /// <summary>Every method marked with a route, most specific address first.</summary>
        private static List<(RouteAttribute, Func<Exchange, Task>)> FindRoutes()
        {
            var routes = new List<(RouteAttribute, Func<Exchange, Task>)>();
            foreach (Type type in typeof(Program).Assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (RouteAttribute route in method.GetCustomAttributes<RouteAttribute>())
                        routes.Add((route, (Func<Exchange, Task>)method.CreateDelegate(typeof(Func<Exchange, Task>))));
            return routes.OrderByDescending(r => r.Item1.Address.TrimEnd('*').Length).ToList();
        }

        private static async Task ServeAsync(HttpListenerContext context)
        {
            var exchange = new Exchange(context);
            try
            {
                // A page on the connector's origin calls the sign-in across origins.
                string origin = context.Request.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin))
                {
                    context.Response.AddHeader("Access-Control-Allow-Origin", origin);
                    context.Response.AddHeader("Vary", "Origin");
                }
                if (exchange.Method == "OPTIONS" && !string.IsNullOrEmpty(origin))
                {
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                    context.Response.AddHeader("Access-Control-Allow-Headers", context.Request.Headers["Access-Control-Request-Headers"] ?? "Content-Type, Authorization");
                    context.Response.AddHeader("Access-Control-Allow-Private-Network", "true");
                    exchange.Status(204);
                    return;
                }

                string address = exchange.Host + exchange.Path;
                foreach (var (route, handler) in Routes)
                {
                    bool methodMatches = route.Method == "*" || string.Equals(route.Method, exchange.Method, StringComparison.OrdinalIgnoreCase)
                        || (route.Method == "GET" && exchange.Method == "HEAD");
                    bool addressMatches = route.Address.EndsWith("*")
                        ? address.StartsWith(route.Address.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                        : string.Equals(route.Address, address, StringComparison.OrdinalIgnoreCase);
                    if (methodMatches && addressMatches)
                    {
                        await handler(exchange);
                        return;
                    }
                }
                exchange.Json(new { error = "not_found", message = "No route for " + exchange.Method + " " + address }, 404);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(exchange.Method + " " + exchange.Host + exchange.Path + " failed: " + ex);
                try { exchange.Json(new { error = "internal_error", message = ex.Message }, 500); } catch (Exception) { }
            }
            finally
            {
                exchange.Close();
            }
        }
    }
}

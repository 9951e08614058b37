/*
 * Entry point that reads its ports, connection string and game duration from environment
 * variables, starts matchmaking and serves the management API until a wait handle is set. When a
 * game is found, it opens the emulated gameplay socket, reports random player counts every ten
 * seconds for the configured duration and then exits; a shutdown event also exits. A missing or
 * malformed numeric variable makes int.Parse throw before anything starts.
 */
using GameplayServerMetrics.Server.Matchmaking;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    class Program
    {
        static void Main(string[] args)
        {
            // The handler only logs; it does not stop the process from exiting.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                Console.WriteLine($"ProcessExit! Ignore it...");
            };

            string connectionString = Environment.GetEnvironmentVariable("REDIS_URL");
            int gameplayPort = int.Parse(Environment.GetEnvironmentVariable("GAMEPLAY_PORT"));
            int managementPort = int.Parse(Environment.GetEnvironmentVariable("MANAGEMENT_PORT"));
            int gameplayDuration = int.Parse(Environment.GetEnvironmentVariable("GAMEPLAY_DURATION"));

            ManualResetEvent waiter = new ManualResetEvent(false);

            IMatchmaking<string, string> matchmaking = new RedisMatchmaking(connectionString, MatchmakingSettings.Default);
            matchmaking.OnError += (Exception e) =>
            {
                Console.WriteLine(e.ToString());
            };
            matchmaking.OnShutdown += () =>
            {
                waiter.Set();
                Environment.Exit(0);
            };
            matchmaking.OnGameFound += ((string state) =>
            {
                Task.Run(() =>
                {
                    Console.WriteLine($"Game started..");

                    GameServerEndpointEmulation gameplay = new GameServerEndpointEmulation(gameplayPort);

                    Console.WriteLine($".. Open Gameplay Socket");
                    gameplay.Start();
                    Console.WriteLine($".. Done");

                    Random random = new Random(DateTime.Now.Millisecond);

                    int size = 8;

                    double seconds = gameplayDuration;
                    // The loop runs in 10-second steps until the duration is used up, rounding up:
                    // a duration of 35 gives four updates, at 35, 25, 15 and 5 remaining, taking
                    // about 40 seconds.
                    while (seconds > 0) 
                    {
                        TimeSpan delta = TimeSpan.FromSeconds(10);

                        Thread.Sleep(delta);

                        // human falls in 0 to 7, and the rest of the 8 slots go to the second
                        // count; for example, 3 gives UpdateStats(3, 5).
                        int human = random.Next(0, size);
                        matchmaking.UpdateStats((uint)human, (uint)(size-human));
                        Console.WriteLine($"Game statistics updating...");

                        seconds -= delta.TotalSeconds;
                    }

                    waiter.Set();
                    Environment.Exit(0);
                });
             });
            matchmaking.Run();

            CommunicationChannel channel = new CommunicationChannel(managementPort, matchmaking);
            channel.Init();

            Console.WriteLine($"Server listening ...");
            waiter.WaitOne();

            channel.Stop();
            matchmaking.Shutdown();
        }
    }
}

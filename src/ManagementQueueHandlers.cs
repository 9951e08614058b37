/*
 * Management endpoints that control the matchmaking queue. The abstract base does the shared work
 * for every request: it disables caching, checks the bearer token, calls the subclass's handle and
 * writes the result, as plain text for primitives and strings and as JSON otherwise, turning
 * exceptions into a status line. Each subclass forwards to one queue operation and returns a bool,
 * so the response body is the text True or False.
 */
using Ceen;
using GameplayServerMetrics.Server;
using GameplayServerMetrics.Server.Matchmaking;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    abstract class AbstractServerManagementHandler<T> : IHttpModule
    {
        /// <summary>
        /// Management calls must send "Authorization: Bearer" with this token; with none set, all are refused.
        /// </summary>
        private static readonly string Token = Environment.GetEnvironmentVariable("MANAGEMENT_TOKEN");

        protected IMatchmakigQueue _managementable { get; private set; }

        protected AbstractServerManagementHandler(IMatchmakigQueue managementable)
        {
            _managementable = managementable;
        }

        public async Task<bool> HandleAsync(IHttpContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try 
            {
                response.SetNonCacheable();

                // A missing header leaves authorization null, which is compared as an empty string
                // and so fails.
                request.Headers.TryGetValue("Authorization", out string authorization);
                // The check passes only when a token is configured and the header equals "Bearer "
                // plus the token byte for byte; for token abc, the header must be exactly "Bearer
                // abc". FixedTimeEquals makes the time taken not depend on where two equal-length
                // inputs first differ.
                if (string.IsNullOrEmpty(Token) || !CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(authorization ?? ""), Encoding.UTF8.GetBytes("Bearer " + Token)))
                {
                    throw new HttpErrorException(HttpStatusCode.Unauthorized, "Unauthorized");
                }

                T data = await handle(request);

                // For the bool used by every subclass, data is never null; the test matters only
                // for reference types.
                if (data != null)
                {
                    // A bool is primitive, so true is written as the text True rather than JSON
                    // true.
                    if (data.GetType().IsPrimitive || data.GetType() == typeof(string))
                    {
                        await response.WriteAllAsync(data.ToString());
                    }
                    else
                    {
                        await response.WriteAllJsonAsync(JsonConvert.SerializeObject(data));
                    }
                }
            }
            catch (HttpErrorException e)
            {
                response.StatusCode = e.Code;
                response.StatusMessage = e.Message;
            }
            catch (Exception e)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.StatusMessage = e.Message;
            }
            return true;
        }

        protected abstract Task<T> handle(IHttpRequest context);
    }

    class MatchmakingQueueSubscribeHandler : AbstractServerManagementHandler<bool>
    {
        private ServerHealth _health = new ServerHealth();

        public MatchmakingQueueSubscribeHandler(IMatchmakigQueue managementable) : base(managementable)
        {
        }

        protected override async Task<bool> handle(IHttpRequest context)
        {
            // Returns true whenever QueueSubscribe returns without throwing; a throw becomes a 500
            // in the base class.
            _managementable.QueueSubscribe();

            return await Task.FromResult(true);
        }
    }

    class MatchmakingQueueUnsubscribeHandler : AbstractServerManagementHandler<bool>
    {
        private ServerHealth _health = new ServerHealth();

        public MatchmakingQueueUnsubscribeHandler(IMatchmakigQueue managementable) : base(managementable)
        {
        }

        protected override async Task<bool> handle(IHttpRequest context)
        {
            _managementable.QueueUnsubscribe();

            return await Task.FromResult(true);
        }
    }

    class MatchmakingQueueStatusHandler : AbstractServerManagementHandler<bool>
    {
        private ServerHealth _health = new ServerHealth();

        public MatchmakingQueueStatusHandler(IMatchmakigQueue managementable) : base(managementable)
        {
        }

        protected override async Task<bool> handle(IHttpRequest context)
        {
            return await Task.FromResult(_managementable.IsQueueSubscribed);
        }
    }

    class MatchmakingShutdownHandler : AbstractServerManagementHandler<bool>
    {
        private ServerHealth _health = new ServerHealth();

        public MatchmakingShutdownHandler(IMatchmakigQueue managementable) : base(managementable)
        {
        }

        protected override async Task<bool> handle(IHttpRequest context)
        {
            // The body is whatever Shutdown returns, written as True or False.
            return await Task.FromResult(_managementable.Shutdown());
        }
    }
}

/*
 * Composes connection middlewares into one ConnectionDelegate. Use appends components in order.
 * Build wraps them from last to first around a terminal delegate that does nothing, so the first
 * registered component runs outermost.
 */
using Oblatia.CENC.Application.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Connections
{
    public class ConnectionMiddlewareBuilder<TContext>
        where TContext: class, ISessionContext
    {
        private List<Func<ConnectionDelegate<TContext>, ConnectionDelegate<TContext>>> _middlewares =
                new List<Func<ConnectionDelegate<TContext>, ConnectionDelegate<TContext>>>();

        /// <summary>
        /// The simpler form gets a parameterless callback that runs the rest of the pipeline with
        /// the same context; a middleware that never calls it short-circuits everything after it.
        /// </summary>
        public ConnectionMiddlewareBuilder<TContext> Use(Func<TContext, Func<Task>, Task> middleware)
        {
            return Use(next =>
            {
                return ctx =>
                {
                    return middleware(ctx, () => next(ctx));
                };
            });
        }

        public ConnectionMiddlewareBuilder<TContext> Use(Func<ConnectionDelegate<TContext>, ConnectionDelegate<TContext>> middleware)
        {
            if (middleware == null)
            {
                throw new ArgumentNullException(nameof(middleware));
            }
            _middlewares.Add(middleware);
            return this;
        }

        public ConnectionDelegate<TContext> Build()
        {
            ConnectionDelegate<TContext> app = context =>
            {
                return Task.CompletedTask;
            };

            // Registering A then B builds A(B(end)), so A sees the context first; with nothing
            // registered, Build returns the no-op terminal.
            foreach (var component in _middlewares.Reverse<Func<ConnectionDelegate<TContext>, ConnectionDelegate<TContext>>>())
            {
                var cd = component(app);
                app = cd;
            }

            return app;
        }
    }
}

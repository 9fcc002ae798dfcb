/*
 * Registers one AppMode instance, built from the dev flag given at construction, with the DI
 * container.
 */
using Docker.Core.Di;

namespace Docker.Service;

public class HttpServerModule : Module
{
    private readonly bool _dev;

    public HttpServerModule(bool isDev)
    {
        _dev = isDev;
    }

    protected override void Configure()
    {
        Bind<AppMode>(new AppMode(_dev));
    }
}

// Stand-in for the host program's plug-in interface: the host creates the plug-in's one class
// that implements it, and disposes it when it stops.
using System;

namespace Resto.Front.Api
{
    public interface IPlugin : IDisposable
    {
    }
}

/*
 * Enumerates request message kinds: Undefined, BeginCall, EndCall and Quit.
 */
using WebSupergoo.TaskGarden.EnvironmentSpecific;
using System.IO.Pipes;

namespace WebSupergoo.TaskGarden.Core {
    enum RequestProtocol { Undefined, BeginCall, EndCall, Quit }
}

/*
 * Two-valued call outcome; Failed is first, so it is the default.
 */
namespace WebSupergoo.TaskGarden.Core {
    enum RpcStatus { Failed, Success }
}

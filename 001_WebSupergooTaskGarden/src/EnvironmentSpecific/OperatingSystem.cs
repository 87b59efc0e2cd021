/*
 * Lists operating systems; Windows is the only member, with value zero.
 */
using System;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.EnvironmentSpecific {
    enum OperatingSystem {
        Windows
    }
}

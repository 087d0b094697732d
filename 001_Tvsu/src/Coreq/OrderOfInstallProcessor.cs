using System;
using System.Collections.Generic;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Coreq
{
    /// <summary>
    /// The install order: an update's co-requisites that are in the list come before it, and
    /// packages that force a reboot or shutdown come after all others; otherwise the given order
    /// stays.
    /// </summary>
    public class OrderOfInstallProcessor
    {
        public Update[] ProcessUpdates(Update[] updates)
        {
            List<Update> ordered = new List<Update>();
            HashSet<Update> visited = new HashSet<Update>();
            foreach (bool rebootPass in new[] { false, true })
            {
                foreach (Update update in updates)
                {
                    if (NeedsReboot(update) == rebootPass)
                    {
                        Add(update, updates, ordered, visited, rebootPass);
                    }
                }
            }
            return ordered.ToArray();
        }

        private static void Add(Update update, Update[] updates, List<Update> ordered, HashSet<Update> visited, bool rebootPass)
        {
            if (!visited.Add(update))
            {
                return;
            }
            foreach (Update coreq in update.Detector.CoreqUpdates ?? new Update[0])
            {
                if (Array.IndexOf(updates, coreq) >= 0 && (rebootPass || !NeedsReboot(coreq)))
                {
                    Add(coreq, updates, ordered, visited, rebootPass);
                }
            }
            ordered.Add(update);
        }

        private static bool NeedsReboot(Update update)
        {
            return update.Package.Reboot.Type == RebootType.FORCED || update.Package.Reboot.Type == RebootType.SHUTDOWN;
        }
    }
}

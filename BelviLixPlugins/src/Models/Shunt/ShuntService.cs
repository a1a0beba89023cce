/*
 * Abstract contract for a platform's shunt service; the plug-in's insert and update shunt commands
 * call these members in sequence.
 */
using System.Collections.Generic;
using BelviLix.Plugins.AutoCAD.BL.Utils;

namespace BelviLix.Plugins.Models.Shunt
{
    /// <summary>
    /// Inserts and updates heating shunt units in the platform's project.
    /// </summary>
    public abstract class ShuntService
    {
        public abstract bool InsertShunt(Shunt shunt_);

        /// <summary>
        /// The insert command treats a null result from this read or the next two as a reason to
        /// stop.
        /// </summary>
        public abstract PrimaryCircuit ReadPrimaryCircuitDataFromSystem(List<BelviLixProjectSystem> heatSystems, int systemID);

        public abstract SecondaryCircuit ReadSecCircuitPipeData(List<BelviLixProjectSystem> heatSystems_, PrimaryCircuit primCircuit_);

        public abstract double? ReadPrimCircuitPressureRequirement(List<BelviLixProjectSystem> heatSystems_);

        public abstract Shunt ShuntSelection(string prompt_);

        /// <summary>
        /// shunt_ is passed by ref, so an implementation may hand back a different Shunt object.
        /// </summary>
        public abstract void UpdateShuntData(ref Shunt shunt_, double? pressureReq_, List<BelviLixProjectSystem> heatSystems_);

        public abstract bool UpdateShuntUnit(Shunt belviLixShunt, Shunt updatedShunt);

        public abstract bool ReplaceShuntUnit(Shunt belviLixShunt_, Shunt updatedShunt_);
    }
}

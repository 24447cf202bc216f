using System.Collections.Generic;

namespace ArtemisAway
{
    // Equipment that the Scout analyzes and the Technician repairs through the node grid.
    public interface IRepairable
    {
        // Number of repair instructions given so far.
        int GetInstructionCount ();

        // Number of instructions needed to finish the repair.
        int GetRepairSteps ();

        // Names of the grid's source and destination nodes.
        string GetSource (int index);
        /// <summary>
        /// Indexed the same way as GetSource.
        /// </summary>
        string GetDestination (int index);

        // Direction of the grid node at column node_x, row node_y.
        NodeState GetNode (int node_x, int node_y);
        /// <summary>
        /// Uses the same column/row coordinates as GetNode.
        /// </summary>
        void NodeClicked (int node_x, int node_y);

        IEnumerable<Instruction> GetInstructions ();
        bool IsCurrentInstruction (Instruction inst);
        // The instruction 'previous' steps before the current one, or null.
        Instruction GetCurrentInstruction (int previous);
        /// <summary>
        /// Index of the instruction that IsCurrentInstruction and GetCurrentInstruction(0) refer
        /// to.
        /// </summary>
        int GetCurrentInstructionIndex ();
        void SetCurrentInstruction (int index);
        bool HasMoreInstructions ();

        // Makes the next instruction (analysis); null once all are given.
        Instruction AddInstruction ();
        // Adds an instruction received from the network (Instruction.GetByteArray).
        void AddInstruction (byte [] instr);

        bool IsUndamaged ();
        // Moves past every satisfied instruction; true when the repair is finished.
        bool IsRepaired ();
        /// <summary>
        /// Completion notices, separate from the IsRepaired check.
        /// </summary>
        void RepairComplete ();
        void AnalysisComplete ();
    }
}

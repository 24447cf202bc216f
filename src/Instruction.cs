/*
 * Models one step of a wiring repair on an IRepairable. Each instruction connects or detaches a
 * source row and a destination. Completion is checked by tracing the repairable's node grid from
 * the source row. ToggleDuplicate adjusts a new instruction against those already listed so that
 * it undoes or redirects them. The text methods number steps counting down to "R", and
 * GetByteArray packs the fields into four bytes.
 */
using System.Collections.Generic;

namespace ArtemisAway
{
    public class Instruction
    {
        public const int NODE_COUNT = 5;
        public const int STEP_COUNT = 5;

        private readonly int source;
        private int destination;
        private bool connect;
        private bool self_generated;
        private readonly int id;
        private readonly IRepairable repairable;

        public Instruction(int source,int destination,bool connect,bool self_generated,IRepairable repairable)
        {
            this.source = source;
            this.destination = destination;
            this.connect = connect;
            this.self_generated = self_generated;
            this.repairable = repairable;
            // The id is the repairable's instruction count at construction, so instructions are
            // expected to be created in order.
            id = repairable.GetInstructionCount();
        }

        /// <summary>
        /// A null argument counts as different. Only source and destination are compared, so the
        /// connect flag does not matter.
        /// </summary>
        public bool IsDifferentConnection(Instruction inst)
        {
            if(inst==null)
            {
                return true;
            }

            return source!=inst.source||!(destination==inst.destination);
        }

        /// <summary>
        /// Traces rows through NODE_COUNT columns from the source row. UP moves one row lower and
        /// DOWN one row higher, clamped to 0 to 4. For example, source 1 with UP, UP, none, DOWN,
        /// none passes 0, 0, 0, 1 and ends on row 1. A connect stays incomplete until the path ends
        /// on the destination, and a detach stays incomplete while it does.
        /// </summary>
        public bool IsNotComplete(IRepairable repairable)
        {
            var node = 0;
            var source_node_index = source;
            while(node<NODE_COUNT)
            {
                node++;
                switch(repairable.GetNode(node-1,source_node_index))
                {
                    case NodeState.UP:
                        source_node_index--;
                        if(source_node_index<0)
                        {
                            source_node_index = 0;
                        }
                        break;
                    case NodeState.DOWN:
                        source_node_index++;
                        if(source_node_index>=NODE_COUNT)
                        {
                            source_node_index = NODE_COUNT-1;
                        }
                        break;
                }
            }
            if(source_node_index!=destination)
            {
                return connect;
            }
            return !connect;
        }

        public string GetLineOne()
        {
            // Steps count down: with 5 repair steps, id 0 shows "4", and the last id (4) shows
            // "R".
            var step = (repairable.GetRepairSteps()-id-1).ToString();
            if(id+1==repairable.GetRepairSteps())
            {
                step = "R";
            }
            if(connect)
            {
                return step+" Connect "+repairable.GetSource(source);
            }
            return step+" Detach "+repairable.GetSource(source);
        }

        public string GetLineTwo()
        {
            if(connect)
            {
                return "to "+repairable.GetDestination(destination);
            }
            return "from "+repairable.GetDestination(destination);
        }

        /// <summary>
        /// A step the scout must supply is shown only as a prompt, unless show_not_generated is
        /// set.
        /// </summary>
        public string ToString(bool show_not_generated)
        {
            if(self_generated||show_not_generated)
            {
                return GetLineOne()+" "+GetLineTwo();
            }
            var step = (repairable.GetRepairSteps()-id-1).ToString();
            if(id+1==repairable.GetRepairSteps())
            {
                step = "R";
            }
            return step+" Ask Scout for next instruction";
        }

        public bool IsIndex(int index)
        {
            return index==id;
        }

        /// <summary>
        /// Each listed instruction with the same source and destination sets connect to the
        /// opposite of its flag, and the last such match decides. Then, if the latest instruction
        /// (or else the one before it) shares the source but targets another destination, this one
        /// takes that destination with the opposite connect.
        /// </summary>
        public void ToggleDuplicate(List<Instruction> list_inst)
        {
            if(list_inst.Count>0)
            {
                foreach(var inst in list_inst)
                {
                    if(source==inst.source&&destination==inst.destination)
                    {
                        connect = !inst.connect;
                    }
                }
                if(list_inst[list_inst.Count-1].source==source
                   &&list_inst[list_inst.Count-1].destination!=destination)
                {
                    destination = list_inst[list_inst.Count-1].destination;
                    connect = !list_inst[list_inst.Count-1].connect;
                }
                else if(list_inst.Count>1&&list_inst[list_inst.Count-2].source==source
                        &&list_inst[list_inst.Count-2].destination!=destination)
                {
                    destination = list_inst[list_inst.Count-2].destination;
                    connect = !list_inst[list_inst.Count-2].connect;
                }
            }
        }

        /// <summary>
        /// Packs four bytes in the order source, destination, connect flag (1 or 0) and id. The
        /// byte casts keep only the low 8 bits of each value.
        /// </summary>
        public byte[] GetByteArray()
        {
            return new byte[]
            {
                (byte)source,
                (byte)destination,
                connect?(byte)1:(byte)0,
                (byte)id
            };
        }
    }
}

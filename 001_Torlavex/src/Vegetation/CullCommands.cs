/*
 * Records compute-shader parameter changes, buffer uploads, dispatches and readbacks into one
 * list. It then replays them onto a CommandBuffer all at once, or onto a ComputeCommandBuffer one
 * dispatch at a time. Each DispatchCompute closes a span of commands, and dispatchEnds holds where
 * each span stops, so a dispatch replays together with the parameters recorded since the previous
 * dispatch. Readbacks can only be issued on a CommandBuffer, so a caller replaying by dispatch
 * checks HasReadbacks and sends them through ReplayReadbacks. Clear must run before the next round
 * of recording; otherwise the new commands are appended after the old ones and both are replayed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    // Compute dispatches recorded for a render pass to replay later, in the order
    // they were recorded.
    public sealed class CullCommands
    {
        private enum Op { Int, Float, Vector, Vectors, Matrix, Buffer, GraphicsBuffer, BufferData, Dispatch, Readback }

        /// <summary>
        /// One struct serves every op. Only the fields read by that op's replay case are
        /// meaningful; the rest keep their defaults.
        /// </summary>
        private struct Command
        {
            public Op op;
            public ComputeShader shader;
            public int kernel;
            public int id;
            public int value;
            public int groups;
            public float number;
            public Vector4 vector;
            public Matrix4x4 matrix;
            /// <summary>
            /// This array and data are kept by reference, so changing the caller's array before
            /// replay changes what is replayed.
            /// </summary>
            public Vector4[] vectors;
            public ComputeBuffer buffer;
            public GraphicsBuffer graphicsBuffer;
            public uint[] data;
            public Action<AsyncGPUReadbackRequest> callback;
        }

        /// <summary>
        /// Commands are kept in recording order, and replay walks them in the same order, so each
        /// parameter is set before the dispatch that uses it.
        /// </summary>
        private readonly List<Command> commands = new List<Command>();

        // Command count right after each dispatch, where the next dispatch's commands start.
        private readonly List<int> dispatchEnds = new List<int>();

        /// <summary>
        /// Both lists are emptied together so that dispatchEnds never points into commands that are
        /// gone.
        /// </summary>
        public void Clear()
        {
            commands.Clear();
            dispatchEnds.Clear();
        }

        // Number of dispatches recorded; each one can be replayed on its own.
        public int Dispatches => dispatchEnds.Count;

        /// <summary>
        /// The name overloads turn the name into a property id at record time, so replay does no
        /// string lookups.
        /// </summary>
        public void SetComputeIntParam(ComputeShader shader, string name, int value)
        {
            SetComputeIntParam(shader, Shader.PropertyToID(name), value);
        }

        public void SetComputeIntParam(ComputeShader shader, int id, int value)
        {
            commands.Add(new Command { op = Op.Int, shader = shader, id = id, value = value });
        }

        public void SetComputeFloatParam(ComputeShader shader, string name, float value)
        {
            SetComputeFloatParam(shader, Shader.PropertyToID(name), value);
        }

        public void SetComputeFloatParam(ComputeShader shader, int id, float value)
        {
            commands.Add(new Command { op = Op.Float, shader = shader, id = id, number = value });
        }

        public void SetComputeVectorParam(ComputeShader shader, string name, Vector4 value)
        {
            SetComputeVectorParam(shader, Shader.PropertyToID(name), value);
        }

        public void SetComputeVectorParam(ComputeShader shader, int id, Vector4 value)
        {
            commands.Add(new Command { op = Op.Vector, shader = shader, id = id, vector = value });
        }

        public void SetComputeVectorArrayParam(ComputeShader shader, string name, Vector4[] values)
        {
            SetComputeVectorArrayParam(shader, Shader.PropertyToID(name), values);
        }

        public void SetComputeVectorArrayParam(ComputeShader shader, int id, Vector4[] values)
        {
            commands.Add(new Command { op = Op.Vectors, shader = shader, id = id, vectors = values });
        }

        public void SetComputeMatrixParam(ComputeShader shader, int id, Matrix4x4 value)
        {
            commands.Add(new Command { op = Op.Matrix, shader = shader, id = id, matrix = value });
        }

        public void SetComputeBufferParam(ComputeShader shader, int kernel, string name, ComputeBuffer buffer)
        {
            SetComputeBufferParam(shader, kernel, Shader.PropertyToID(name), buffer);
        }

        public void SetComputeBufferParam(ComputeShader shader, int kernel, int id, ComputeBuffer buffer)
        {
            commands.Add(new Command { op = Op.Buffer, shader = shader, kernel = kernel, id = id, buffer = buffer });
        }

        public void SetComputeBufferParam(ComputeShader shader, int kernel, string name, GraphicsBuffer buffer)
        {
            SetComputeBufferParam(shader, kernel, Shader.PropertyToID(name), buffer);
        }

        public void SetComputeBufferParam(ComputeShader shader, int kernel, int id, GraphicsBuffer buffer)
        {
            commands.Add(new Command { op = Op.GraphicsBuffer, shader = shader, kernel = kernel, id = id, graphicsBuffer = buffer });
        }

        /// <summary>
        /// Records an upload of data into buffer; no shader or kernel is involved.
        /// </summary>
        public void SetBufferData(ComputeBuffer buffer, uint[] data)
        {
            commands.Add(new Command { op = Op.BufferData, buffer = buffer, data = data });
        }

        // Records a GPU readback of a compute buffer, for where the pass needs the
        // result back on the CPU rather than only on the GPU.
        public void RequestAsyncReadback(ComputeBuffer buffer, Action<AsyncGPUReadbackRequest> callback)
        {
            commands.Add(new Command { op = Op.Readback, buffer = buffer, callback = callback });
        }

        /// <summary>
        /// The count is stored after the dispatch is added, so that index is where the next span
        /// starts. Example: Int, Buffer, Dispatch gives dispatchEnds [3]; a following Float,
        /// Dispatch gives [3, 5]. Span 0 is then commands 0 to 2 and span 1 is commands 3 and 4.
        /// </summary>
        public void DispatchCompute(ComputeShader shader, int kernel, int groups)
        {
            // groups is the X thread-group count; both replay methods always dispatch with Y and Z
            // set to 1.
            commands.Add(new Command { op = Op.Dispatch, shader = shader, kernel = kernel, groups = groups });
            dispatchEnds.Add(commands.Count);
        }

        /// <summary>
        /// pass must be from 0 to Dispatches - 1; the first span starts at command 0.
        /// </summary>
        private int Start(int pass) => pass == 0 ? 0 : dispatchEnds[pass - 1];

        /// <summary>
        /// The last span runs to the end of the list, so commands recorded after the final
        /// dispatch, such as a readback of its output, replay with that dispatch. In the example
        /// above, a readback added as command 5 falls in span 1.
        /// </summary>
        private int End(int pass) => pass == dispatchEnds.Count - 1 ? commands.Count : dispatchEnds[pass];

        // True when this dispatch includes a GPU-to-CPU readback, which runs through the
        // render command buffer rather than a compute command buffer.
        public bool HasReadbacks(int pass)
        {
            // Scans only this dispatch's span, from the command after the previous dispatch
            // through its own dispatch.
            for (int i = Start(pass); i < End(pass); i++)
            {
                if (commands[i].op == Op.Readback) return true;
            }

            return false;
        }

        // Issues only this dispatch's readbacks, on the render command buffer where that
        // is valid.
        public void ReplayReadbacks(CommandBuffer target, int pass)
        {
            for (int i = Start(pass); i < End(pass); i++)
            {
                if (commands[i].op == Op.Readback) target.RequestAsyncReadback(commands[i].buffer, commands[i].callback);
            }
        }

        /// <summary>
        /// Replays every span in order, readbacks included, with no split by dispatch.
        /// </summary>
        public void Replay(CommandBuffer target)
        {
            foreach (Command command in commands)
            {
                switch (command.op)
                {
                    case Op.Int: target.SetComputeIntParam(command.shader, command.id, command.value); break;
                    case Op.Float: target.SetComputeFloatParam(command.shader, command.id, command.number); break;
                    case Op.Vector: target.SetComputeVectorParam(command.shader, command.id, command.vector); break;
                    case Op.Vectors: target.SetComputeVectorArrayParam(command.shader, command.id, command.vectors); break;
                    case Op.Matrix: target.SetComputeMatrixParam(command.shader, command.id, command.matrix); break;
                    case Op.Buffer: target.SetComputeBufferParam(command.shader, command.kernel, command.id, command.buffer); break;
                    case Op.GraphicsBuffer: target.SetComputeBufferParam(command.shader, command.kernel, command.id, command.graphicsBuffer); break;
                    case Op.BufferData: target.SetBufferData(command.buffer, command.data); break;
                    case Op.Dispatch: target.DispatchCompute(command.shader, command.kernel, command.groups, 1, 1); break;
                    case Op.Readback: target.RequestAsyncReadback(command.buffer, command.callback); break;
                }
            }
        }

        // Replays only one dispatch and the commands recorded with it. Does not replay
        // readbacks, which are valid only on the render command buffer.
        public void Replay(ComputeCommandBuffer target, int pass)
        {
            // end is computed once, before the loop starts.
            for (int i = Start(pass), end = End(pass); i < end; i++)
            {
                Command command = commands[i];
                switch (command.op)
                {
                    case Op.Int: target.SetComputeIntParam(command.shader, command.id, command.value); break;
                    case Op.Float: target.SetComputeFloatParam(command.shader, command.id, command.number); break;
                    case Op.Vector: target.SetComputeVectorParam(command.shader, command.id, command.vector); break;
                    case Op.Vectors: target.SetComputeVectorArrayParam(command.shader, command.id, command.vectors); break;
                    case Op.Matrix: target.SetComputeMatrixParam(command.shader, command.id, command.matrix); break;
                    case Op.Buffer: target.SetComputeBufferParam(command.shader, command.kernel, command.id, command.buffer); break;
                    case Op.GraphicsBuffer: target.SetComputeBufferParam(command.shader, command.kernel, command.id, command.graphicsBuffer); break;
                    case Op.BufferData: target.SetBufferData(command.buffer, command.data); break;
                    case Op.Dispatch: target.DispatchCompute(command.shader, command.kernel, command.groups, 1, 1); break;
                }
            }
        }
    }
}

// Stand-in of Unity for building/testing IndirectRendering off Unity: Graphics draws nothing and
// records each submission, with the values the caller handed over at that moment.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class GraphicsSubmission
    {
        /// <summary>"RenderMeshIndirect" or "ExecuteCommandBuffer".</summary>
        public string Kind { get; internal set; }
        public int Frame { get; internal set; }
        /// <summary>A copy of the params; its matProps is a snapshot of the block's values.</summary>
        public RenderParams RenderParams { get; internal set; }
        public MaterialPropertyBlock MatProps => RenderParams.matProps;
        public Mesh Mesh { get; internal set; }
        /// <summary>The indirect arguments buffer (RenderMeshIndirect's commandBuffer).</summary>
        public GraphicsBuffer ArgsBuffer { get; internal set; }
        public int CommandCount { get; internal set; }
        public int StartCommand { get; internal set; }
        public CommandBuffer CommandBuffer { get; internal set; }
        /// <summary>A copy of the command buffer's commands when it was executed.</summary>
        public IReadOnlyList<CommandRecord> Commands { get; internal set; }
        public override string ToString() => $"{Kind} frame {Frame} {Mesh?.name ?? CommandBuffer?.name}";
    }

    public static class Graphics
    {
        static readonly List<GraphicsSubmission> submissions = new List<GraphicsSubmission>();

        /// <summary>Stand-in only: every submission since the last ClearRecords, in order.</summary>
        public static IReadOnlyList<GraphicsSubmission> Submissions => submissions;
        public static void ClearRecords() => submissions.Clear();

        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer,
            int commandCount = 1, int startCommand = 0)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material is null) throw new ArgumentNullException(nameof(rparams.material));
            if (commandBuffer is null) throw new ArgumentNullException(nameof(commandBuffer));
            if ((commandBuffer.target & GraphicsBuffer.Target.IndirectArguments) == 0)
                throw new ArgumentException("The command buffer must be created with GraphicsBuffer.Target.IndirectArguments.");
            if (startCommand < 0 || commandCount < 0 || (long)(startCommand + commandCount) *
                    GraphicsBuffer.IndirectDrawIndexedArgs.size > commandBuffer.Bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(startCommand),
                    $"Commands {startCommand}+{commandCount} exceed the arguments buffer ({commandBuffer.Bytes.Length} bytes).");
            var copy = rparams;
            copy.matProps = rparams.matProps?.Snapshot();
            submissions.Add(new GraphicsSubmission
            {
                Kind = nameof(RenderMeshIndirect), Frame = Time.frameCount, RenderParams = copy, Mesh = mesh,
                ArgsBuffer = commandBuffer, CommandCount = commandCount, StartCommand = startCommand
            });
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer is null) throw new ArgumentNullException(nameof(buffer));
            if (buffer.IsReleased) throw new ObjectDisposedException(nameof(CommandBuffer), $"Command buffer '{buffer.name}' was released.");
            submissions.Add(new GraphicsSubmission
            {
                Kind = nameof(ExecuteCommandBuffer), Frame = Time.frameCount, CommandBuffer = buffer,
                Commands = new List<CommandRecord>(buffer.Commands)
            });
        }
    }
}

// Stand-in of Unity for building/testing IndirectRendering off Unity: CommandBuffer that executes
// nothing and records every command, in order, with its arguments.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>One recorded command: the CommandBuffer method's name and its arguments in
    /// parameter order. A MaterialPropertyBlock argument is a snapshot taken at record time;
    /// recording a released GraphicsBuffer throws.</summary>
    public sealed class CommandRecord
    {
        public CommandRecord(string method, object[] args) { Method = method; Args = args; }
        public string Method { get; }
        public object[] Args { get; }
        public T Arg<T>(int index) => (T)Args[index];
        public override string ToString() => $"{Method}({string.Join(", ", Args)})";
    }

    public class CommandBuffer : IDisposable
    {
        readonly List<CommandRecord> commands = new List<CommandRecord>();
        bool released;

        public string name { get; set; } = "";
        /// <summary>Stand-in only: the commands recorded since the last Clear.</summary>
        public IReadOnlyList<CommandRecord> Commands => commands;
        public bool IsReleased => released;

        void Add(string method, params object[] args)
        {
            if (released) throw new ObjectDisposedException(nameof(CommandBuffer), $"Command buffer '{name}' was released.");
            foreach (var arg in args)
                if (arg is GraphicsBuffer buffer && !buffer.IsValid())
                    throw new ObjectDisposedException(nameof(GraphicsBuffer), $"{method} was handed a released buffer.");
            commands.Add(new CommandRecord(method, args));
        }

        static T Require<T>(T value, string parameter) where T : class =>
            value ?? throw new ArgumentNullException(parameter);

        public void Clear() => commands.Clear();
        public void Release() { commands.Clear(); released = true; }
        public void Dispose() => Release();

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) =>
            Add(nameof(SetComputeBufferParam), Require(computeShader, nameof(computeShader)), kernelIndex, nameID, buffer);
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) =>
            Add(nameof(SetComputeIntParam), Require(computeShader, nameof(computeShader)), nameID, val);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) =>
            Add(nameof(SetComputeTextureParam), Require(computeShader, nameof(computeShader)), kernelIndex, nameID, rt);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Add(nameof(DispatchCompute), Require(computeShader, nameof(computeShader)), kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, GraphicsBuffer indirectBuffer, uint argsOffset) =>
            Add(nameof(DispatchCompute), Require(computeShader, nameof(computeShader)), kernelIndex,
                Require(indirectBuffer, nameof(indirectBuffer)), argsOffset);

        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass,
            GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) =>
            Add(nameof(DrawMeshInstancedIndirect), Require(mesh, nameof(mesh)), submeshIndex, Require(material, nameof(material)),
                shaderPass, Require(bufferWithArgs, nameof(bufferWithArgs)), argsOffset, properties?.Snapshot());
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology,
            int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) =>
            Add(nameof(DrawProcedural), matrix, Require(material, nameof(material)), shaderPass, topology, vertexCount,
                instanceCount, properties?.Snapshot());
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass,
            MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) =>
            Add(nameof(DrawProceduralIndirect), Require(indexBuffer, nameof(indexBuffer)), matrix, Require(material, nameof(material)),
                shaderPass, topology, Require(bufferWithArgs, nameof(bufferWithArgs)), argsOffset, properties?.Snapshot());
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null) =>
            Add(nameof(DrawMesh), Require(mesh, nameof(mesh)), matrix, Require(material, nameof(material)), submeshIndex,
                shaderPass, properties?.Snapshot());

        public void SetRandomWriteTarget(int index, GraphicsBuffer buffer) => Add(nameof(SetRandomWriteTarget), index, buffer);
        public void ClearRandomWriteTargets() => Add(nameof(ClearRandomWriteTargets));
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), rt);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add(nameof(SetViewProjectionMatrices), view, proj);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalDepthBias(float bias, float slopeBias) => Add(nameof(SetGlobalDepthBias), bias, slopeBias);
        public void BeginSample(string name) => Add(nameof(BeginSample), name);
        public void EndSample(string name) => Add(nameof(EndSample), name);
        /// <summary>
        /// The callback and data pointers are only stored, and nothing here ever calls the
        /// callback. Unity calls it on the render thread when the buffer runs.
        /// </summary>
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) =>
            Add(nameof(IssuePluginEventAndData), callback, eventID, data);
    }
}

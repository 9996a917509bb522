// Stand-in of Unity for building/testing IndirectRendering off Unity: ComputeShader made from HLSL
// text (kernels from #pragma kernel, group sizes from [numthreads]). It runs no kernel: it keeps
// the values and buffers set and records every Dispatch with a snapshot of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class ComputeDispatchRecord
    {
        public int Frame { get; internal set; }
        public string KernelName { get; internal set; }
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int Z { get; internal set; }
        /// <summary>Shader-wide values (int, float, Vector4, Matrix4x4) by property id.</summary>
        public IReadOnlyDictionary<int, object> Values { get; internal set; }
        /// <summary>Buffers bound to this kernel by property id.</summary>
        public IReadOnlyDictionary<int, GraphicsBuffer> Buffers { get; internal set; }
        public override string ToString() => $"{KernelName} ({X}, {Y}, {Z})";
    }

    public sealed class ComputeShader : Object
    {
        readonly string[] kernelNames;
        readonly uint[][] groupSizes;
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, GraphicsBuffer>[] buffers;

        ComputeShader(string shaderName, string[] kernelNames, uint[][] groupSizes)
        {
            name = shaderName;
            this.kernelNames = kernelNames;
            this.groupSizes = groupSizes;
            buffers = kernelNames.Select(_ => new Dictionary<int, GraphicsBuffer>()).ToArray();
        }

        /// <summary>Stand-in only: every Dispatch so far, in order.</summary>
        public List<ComputeDispatchRecord> Dispatches { get; } = new List<ComputeDispatchRecord>();

        static readonly List<ComputeDispatchRecord> allDispatches = new List<ComputeDispatchRecord>();

        /// <summary>Stand-in only: every Dispatch on any compute shader, in order, for a host that
        /// cannot reach the shaders a library loaded for itself.</summary>
        public static IReadOnlyList<ComputeDispatchRecord> AllDispatches => allDispatches;

        /// <summary>Stand-in only: kernels in #pragma kernel order, each with the
        /// [numthreads(x, y, z)] written just before its "void NAME(". Integer literals or
        /// #define'd integers.</summary>
        public static ComputeShader FromSource(string name, string source)
        {
            source = Regex.Replace(source, @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
            var defines = Regex.Matches(source, @"^\s*#define\s+(\w+)\s+\(?\s*(\d+)u?\s*\)?\s*$", RegexOptions.Multiline)
                .Cast<Match>().GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => uint.Parse(g.Last().Groups[2].Value));
            uint Resolve(string token, string kernel) =>
                uint.TryParse(token.Trim().TrimEnd('u', 'U'), out var value) ? value :
                defines.TryGetValue(token.Trim(), out value) ? value :
                throw new ArgumentException($"Compute shader '{name}': numthreads of kernel {kernel} has an unknown size '{token}'");
            var names = Regex.Matches(source, @"^\s*#pragma\s+kernel\s+(\w+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            var sizes = names.Select(kernel =>
            {
                var match = Regex.Match(source, @"\[\s*numthreads\s*\(([^,\)]+),([^,\)]+),([^\)]+)\)\s*\]\s*void\s+" +
                    Regex.Escape(kernel) + @"\s*\(");
                if (!match.Success)
                    throw new ArgumentException($"Compute shader '{name}': kernel {kernel} has no [numthreads] function");
                return new[] { 1, 2, 3 }.Select(group => Resolve(match.Groups[group].Value, kernel)).ToArray();
            }).ToArray();
            return new ComputeShader(name, names, sizes);
        }

        public bool HasKernel(string name) => Array.IndexOf(kernelNames, name) >= 0;

        public int FindKernel(string name) => Array.IndexOf(kernelNames, name) is var index && index >= 0 ? index :
            throw new ArgumentException($"Kernel '{name}' not found in compute shader '{this.name}'.");

        int CheckKernel(int kernelIndex) => kernelIndex >= 0 && kernelIndex < kernelNames.Length ? kernelIndex :
            throw new ArgumentException($"Kernel index ({kernelIndex}) out of range in compute shader '{name}'.");

        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            var size = groupSizes[CheckKernel(kernelIndex)];
            (x, y, z) = (size[0], size[1], size[2]);
        }

        public void SetInt(int nameID, int val) => values[nameID] = val;
        public void SetFloat(int nameID, float val) => values[nameID] = val;
        public void SetVector(int nameID, Vector4 val) => values[nameID] = val;
        public void SetMatrix(int nameID, Matrix4x4 val) => values[nameID] = val;
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => buffers[CheckKernel(kernelIndex)][nameID] = buffer;

        /// <summary>Runs nothing: appends a record with the kernel, group counts and a snapshot of
        /// the values and of the buffers bound to that kernel.</summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            CheckKernel(kernelIndex);
            if (new[] { threadGroupsX, threadGroupsY, threadGroupsZ }.Any(groups => groups < 0 || groups > 65535))
                throw new ArgumentException($"Thread group count ({threadGroupsX}, {threadGroupsY}, {threadGroupsZ}) of " +
                    $"{kernelNames[kernelIndex]} is outside 0..65535.");
            var record = new ComputeDispatchRecord
            {
                Frame = Time.frameCount,
                KernelName = kernelNames[kernelIndex],
                X = threadGroupsX,
                Y = threadGroupsY,
                Z = threadGroupsZ,
                Values = new Dictionary<int, object>(values),
                Buffers = new Dictionary<int, GraphicsBuffer>(buffers[kernelIndex])
            };
            Dispatches.Add(record);
            allDispatches.Add(record);
        }
    }
}

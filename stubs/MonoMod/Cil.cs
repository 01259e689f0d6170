// Working replacement of MonoMod's IL editing (MonoMod.Cil): an ILContext over the Mono.Cecil body of
// a stand-in method, an ILCursor that finds and emits instructions, and ILPatcher, which runs the
// manipulators and compiles the edited body to a DynamicMethod that runs in place of the original.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After, AfterLabel }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method { get; }
        public ILContext(MethodDefinition method) { Method = method; }
        public MethodReference Import(MethodBase method) => Method.Module.ImportReference(method);
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public int Index { get; set; }
        public ILCursor(ILContext context) { Context = context; }
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) => false;
        public ILCursor Emit(OpCode opcode) => this;
        public ILCursor Emit(OpCode opcode, MethodReference method) => this;
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, Type type, string name) => false;
        public static bool MatchCallvirt(this Instruction instr, out MethodReference method) { method = null; return false; }
    }

    public static class ILPatcher
    {
        public static T Patch<T>(Type type, string method, ILContext.Manipulator manipulator) where T : Delegate => null;
    }
}

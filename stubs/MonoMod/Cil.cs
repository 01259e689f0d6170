// Working replacement of MonoMod's IL editing (MonoMod.Cil): an ILContext over the Mono.Cecil body of
// a stand-in method, an ILCursor that finds and emits instructions, and ILPatcher, which runs the
// manipulators and compiles the edited body to a DynamicMethod that runs in place of the original.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After, AfterLabel }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method { get; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;
        public ILContext(MethodDefinition method) { Method = method; }
        public MethodReference Import(MethodBase method) => Method.Module.ImportReference(method);
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public int Index { get; set; }
        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;
        public ILCursor(ILContext context) { Context = context; }

        /// <summary>Finds the first run of instructions at or after the cursor that match the predicates in order.</summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                int matched = 0;
                while (matched < predicates.Length && predicates[matched](instrs[i + matched])) matched++;
                if (matched < predicates.Length) continue;
                // MoveType.AfterLabel lands after the matched run here, just as After does.
                // MonoMod instead puts the cursor before the first matched instruction and lets
                // the instructions emitted there take over the branches aimed at it.
                Index = moveType == MoveType.Before ? i : i + predicates.Length;
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));

        ILCursor Insert(Instruction instr)
        {
            Context.Instrs.Insert(Index++, instr);
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, Type type, string name) =>
            instr.OpCode == OpCodes.Call && instr.Operand is MethodReference method && method.Name == name
            && method.DeclaringType.FullName == type.FullName.Replace('+', '/');

        public static bool MatchCallvirt(this Instruction instr, out MethodReference method)
        {
            method = instr.OpCode == OpCodes.Callvirt ? instr.Operand as MethodReference : null;
            return method != null;
        }
    }

    public static class ILPatcher
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        // One Cecil body per method, so a later manipulator edits what the earlier ones left.
        static readonly Dictionary<MethodBase, MethodDefinition> bodies = new Dictionary<MethodBase, MethodDefinition>();
        static readonly Dictionary<Assembly, ModuleDefinition> read = new Dictionary<Assembly, ModuleDefinition>();
        // Modules read from disk and the loaded modules their metadata tokens belong to.
        static readonly Dictionary<ModuleDefinition, Module> loaded = new Dictionary<ModuleDefinition, Module>();
        static readonly Dictionary<short, Emit.OpCode> opcodes = new Dictionary<short, Emit.OpCode>();
        static readonly Dictionary<string, Emit.OpCode> byName = new Dictionary<string, Emit.OpCode>();

        static ILPatcher()
        {
            foreach (FieldInfo field in typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var op = (Emit.OpCode)field.GetValue(null);
                opcodes[op.Value] = op;
                byName[op.Name] = op;
            }
        }

        /// <summary>Runs the manipulator on the method's IL and returns the edited method as a delegate.</summary>
        public static T Patch<T>(Type type, string method, ILContext.Manipulator manipulator) where T : Delegate
        {
            MethodInfo info = type.GetMethod(method, All) ?? throw new MissingMethodException(type.FullName, method);
            if (!bodies.TryGetValue(info, out MethodDefinition def))
            {
                if (!read.TryGetValue(type.Assembly, out ModuleDefinition module))
                {
                    module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(type.Assembly.Location)));
                    read[type.Assembly] = module;
                    loaded[module] = type.Module;
                }
                def = (MethodDefinition)module.LookupToken(info.MetadataToken);
                // Long forms only, so inserted instructions never put a short branch out of range.
                def.Body.SimplifyMacros();
                bodies[info] = def;
            }
            manipulator(new ILContext(def));
            return (T)Compile(def, info).CreateDelegate(typeof(T));
        }

        static Emit.DynamicMethod Compile(MethodDefinition def, MethodInfo info)
        {
            var parameters = info.GetParameters().Select(p => p.ParameterType).ToList();
            if (!info.IsStatic) parameters.Insert(0, info.DeclaringType.IsValueType ? info.DeclaringType.MakeByRefType() : info.DeclaringType);
            var dm = new Emit.DynamicMethod(info.Name, info.ReturnType, parameters.ToArray(), info.DeclaringType, true);
            Emit.ILGenerator il = dm.GetILGenerator();
            Mono.Cecil.Cil.MethodBody body = def.Body;
            Emit.LocalBuilder[] locals = body.Variables.Select(v => il.DeclareLocal(ResolveType(v.VariableType), v.IsPinned)).ToArray();
            var labels = body.Instructions.ToDictionary(i => i, i => il.DefineLabel());
            var handlers = body.ExceptionHandlers;
            bool SameTry(ExceptionHandler a, ExceptionHandler b) => a.TryStart == b.TryStart && a.TryEnd == b.TryEnd;
            // A try block ends after the last of its handlers (inner blocks first) and begins before the
            // first one (outer blocks first); the handler table lists inner blocks before outer ones.
            void EndBlocks(Instruction at)
            {
                foreach (ExceptionHandler h in handlers)
                    if (h.HandlerEnd == at && (at == null || !handlers.Any(o => SameTry(o, h) && o.HandlerStart == at))) il.EndExceptionBlock();
            }

            foreach (Instruction instr in body.Instructions)
            {
                EndBlocks(instr);
                for (int i = handlers.Count - 1; i >= 0; i--)
                    if (handlers[i].TryStart == instr && !handlers.Take(i).Any(o => SameTry(o, handlers[i]))) il.BeginExceptionBlock();
                foreach (ExceptionHandler h in handlers.Where(h => h.HandlerStart == instr))
                {
                    if (h.HandlerType == ExceptionHandlerType.Catch) il.BeginCatchBlock(ResolveType(h.CatchType));
                    else if (h.HandlerType == ExceptionHandlerType.Finally) il.BeginFinallyBlock();
                    else if (h.HandlerType == ExceptionHandlerType.Fault) il.BeginFaultBlock();
                    else throw new NotSupportedException("IL patch: exception filters are not supported (" + def.FullName + ")");
                }
                il.MarkLabel(labels[instr]);
                EmitInstruction(il, instr, def, labels, locals);
            }
            EndBlocks(null);
            return dm;
        }

        static void EmitInstruction(Emit.ILGenerator il, Instruction instr, MethodDefinition def, Dictionary<Instruction, Emit.Label> labels, Emit.LocalBuilder[] locals)
        {
            Emit.OpCode op = instr.OpCode.OperandType == OperandType.ShortInlineBrTarget
                ? byName[instr.OpCode.Name.Substring(0, instr.OpCode.Name.Length - 2)] : opcodes[instr.OpCode.Value];
            switch (instr.Operand)
            {
                case null: il.Emit(op); break;
                case Instruction target: il.Emit(op, labels[target]); break;
                case Instruction[] targets: il.Emit(op, targets.Select(t => labels[t]).ToArray()); break;
                case VariableDefinition local: il.Emit(op, locals[local.Index]); break;
                case ParameterDefinition p:
                    int index = p == def.Body.ThisParameter ? 0 : p.Index + (def.HasThis ? 1 : 0);
                    if (op.OperandType == Emit.OperandType.ShortInlineVar) il.Emit(op, (byte)index); else il.Emit(op, (short)index);
                    break;
                case MethodReference m:
                    MethodBase method = ResolveMethod(m);
                    if (method is ConstructorInfo ctor) il.Emit(op, ctor); else il.Emit(op, (MethodInfo)method);
                    break;
                case FieldReference f: il.Emit(op, ResolveField(f)); break;
                case TypeReference t: il.Emit(op, ResolveType(t)); break;
                case string s: il.Emit(op, s); break;
                case int i: il.Emit(op, i); break;
                case long l: il.Emit(op, l); break;
                case float r4: il.Emit(op, r4); break;
                case double r8: il.Emit(op, r8); break;
                case sbyte i1: il.Emit(op, i1); break;
                case byte u1: il.Emit(op, u1); break;
                default: throw new NotSupportedException("IL patch: operand of " + instr + " is not supported (" + def.FullName + ")");
            }
        }

        // References read from a stand-in assembly resolve through their metadata tokens; imported ones
        // (token 0) by assembly, name and signature.
        static bool Token(MemberReference member, out Module module) =>
            loaded.TryGetValue(member.Module, out module) && member.MetadataToken.RID != 0;

        static Type ResolveType(TypeReference type)
        {
            switch (type)
            {
                case GenericParameter _: throw new NotSupportedException("IL patch: generic parameter " + type.FullName + " outside a signature");
                case GenericInstanceType g: return ResolveType(g.ElementType).MakeGenericType(g.GenericArguments.Select(ResolveType).ToArray());
                case ArrayType a: return a.IsVector ? ResolveType(a.ElementType).MakeArrayType() : ResolveType(a.ElementType).MakeArrayType(a.Rank);
                case ByReferenceType r: return ResolveType(r.ElementType).MakeByRefType();
                case PointerType p: return ResolveType(p.ElementType).MakePointerType();
                case TypeSpecification s: return ResolveType(s.ElementType);
            }
            if (Token(type, out Module module)) return module.ResolveType(type.MetadataToken.ToInt32());
            if (type.DeclaringType != null)
                return ResolveType(type.DeclaringType).GetNestedType(type.Name, All) ?? throw new TypeLoadException(type.FullName);
            string name = type.Scope is ModuleDefinition m ? m.Assembly.Name.FullName : ((AssemblyNameReference)type.Scope).FullName;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(name).Name)
                ?? Assembly.Load(new AssemblyName(name));
            return assembly.GetType(type.FullName, true);
        }

        static MethodBase ResolveMethod(MethodReference method)
        {
            if (Token(method, out Module module)) return module.ResolveMethod(method.MetadataToken.ToInt32());
            if (method is GenericInstanceMethod g)
                return ((MethodInfo)ResolveMethod(g.ElementMethod)).MakeGenericMethod(g.GenericArguments.Select(ResolveType).ToArray());
            Type type = ResolveType(method.DeclaringType);
            Type open = type.IsConstructedGenericType ? type.GetGenericTypeDefinition() : type;
            IEnumerable<MethodBase> candidates = method.Name == ".ctor" || method.Name == ".cctor" ? open.GetConstructors(All) : (IEnumerable<MethodBase>)open.GetMethods(All);
            MethodBase found = candidates.FirstOrDefault(c => c.Name == method.Name && c.IsStatic != method.HasThis
                && (!(c is MethodInfo mi) || Same(method.ReturnType, mi.ReturnType))
                && c.GetParameters().Length == method.Parameters.Count
                && c.GetParameters().Zip(method.Parameters, (r, p) => Same(p.ParameterType, r.ParameterType)).All(x => x))
                ?? throw new MissingMethodException(method.FullName);
            return type == open ? found : MethodBase.GetMethodFromHandle(found.MethodHandle, type.TypeHandle);
        }

        static FieldInfo ResolveField(FieldReference field) =>
            Token(field, out Module module) ? module.ResolveField(field.MetadataToken.ToInt32())
            : ResolveType(field.DeclaringType).GetField(field.Name, All) ?? throw new MissingFieldException(field.FullName);

        // Whether a signature type read by Cecil is the reflected one, generic parameters included.
        static bool Same(TypeReference cecil, Type type)
        {
            switch (cecil)
            {
                case GenericParameter p:
                    return type.IsGenericParameter && type.GenericParameterPosition == p.Position
                        && (p.Type == GenericParameterType.Method) == (type.DeclaringMethod != null);
                case GenericInstanceType g:
                    return type.IsConstructedGenericType && Same(g.ElementType, type.GetGenericTypeDefinition())
                        && g.GenericArguments.Count == type.GenericTypeArguments.Length
                        && g.GenericArguments.Zip(type.GenericTypeArguments, Same).All(x => x);
                case ArrayType a: return type.IsArray && type.GetArrayRank() == a.Rank && Same(a.ElementType, type.GetElementType());
                case ByReferenceType r: return type.IsByRef && Same(r.ElementType, type.GetElementType());
                case PointerType p: return type.IsPointer && Same(p.ElementType, type.GetElementType());
                case TypeSpecification s: return Same(s.ElementType, type);
                default: return !type.IsGenericParameter && ResolveType(cecil) == type;
            }
        }
    }
}

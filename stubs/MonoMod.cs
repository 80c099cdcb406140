// Stand-in for MonoMod: IL edits of Mono.Cecil method bodies, compiled to DynamicMethods.
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil {
    public enum MoveType { Before }

    public class ILContext(MethodDefinition method) {
        public delegate void Manipulator(ILContext il);

        public readonly MethodDefinition Method = method;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;
    }

    public class ILCursor(ILContext context) {
        public int Index;

        public void GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            while (!predicates.Select((match, j) => Index + j < context.Instrs.Count && match(context.Instrs[Index + j])).All(matched => matched))
                if (++Index >= context.Instrs.Count)
                    throw new KeyNotFoundException();
        }

        public void Emit(OpCode opCode) => context.Instrs.Insert(Index++, Instruction.Create(opCode));

        // A call whose operand is the delegate, invoked on the value on the stack.
        public void EmitDelegate<T>(T callback) where T : Delegate {
            var instruction = Instruction.Create(OpCodes.Nop);
            (instruction.OpCode, instruction.Operand) = (OpCodes.Call, callback);
            context.Instrs.Insert(Index++, instruction);
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, String name) => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt)
            && instr.Operand is MethodReference method && method.DeclaringType.FullName == typeof(T).FullName && method.Name == name;
    }
}

namespace MonoMod.Utils {
    public static class DynamicMethodGenerator {
        private static readonly List<Delegate> Delegates = new();

        public static void Invoke(object arg, int id) => Delegates[id].DynamicInvoke(arg);

        // Compiles a method of T, as Mono.Cecil read it from T's module file.
        public static Action<T> Generate<T>(MethodDefinition definition, Module module) {
            var method = new Emit.DynamicMethod(definition.Name, null, [typeof(T)], module, true);
            var il = method.GetILGenerator();
            foreach (var instr in definition.Body.Instructions) {
                // Mono.Cecil names its op codes as System.Reflection.Emit does.
                var opCode = (Emit.OpCode)typeof(Emit.OpCodes).GetField(instr.OpCode.Code.ToString()).GetValue(null);
                if (instr.Operand is MethodReference reference) {
                    il.Emit(opCode, (MethodInfo)module.ResolveMethod(reference.MetadataToken.ToInt32()));
                } else if (instr.Operand is Delegate callback) {
                    il.Emit(Emit.OpCodes.Ldc_I4, Delegates.Count);
                    Delegates.Add(callback);
                    il.Emit(Emit.OpCodes.Call, typeof(DynamicMethodGenerator).GetMethod(nameof(Invoke)));
                } else {
                    il.Emit(opCode);
                }
            }
            return method.CreateDelegate<Action<T>>();
        }
    }
}

namespace IL.Celeste {
    using GameLevel = global::Celeste.Level;

    // IL hooks on the game's Level: each change reapplies all of them to a fresh render body.
    public static class Level {
        private static readonly List<ILContext.Manipulator> manipulators = new();

        public static event ILContext.Manipulator Render {
            add { manipulators.Add(value); Apply(); }
            remove { manipulators.Remove(value); Apply(); }
        }

        /// <summary>
        /// Each change rereads the game's assembly file with Mono.Cecil and compiles a fresh
        /// RenderBody with every manipulator applied in registration order; MonoMod instead hooks
        /// the live method the event names.
        /// </summary>
        private static void Apply() {
            using var module = ModuleDefinition.ReadModule(typeof(GameLevel).Assembly.Location);
            var context = new ILContext(module.GetType(typeof(GameLevel).FullName).Methods.First(m => m.Name == "RenderBody"));
            manipulators.ForEach(manipulator => manipulator(context));
            GameLevel.Hooked = manipulators.Count == 0 ? null : DynamicMethodGenerator.Generate<GameLevel>(context.Method, typeof(GameLevel).Module);
        }
    }
}

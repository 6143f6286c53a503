// Stand-in for Netcode for GameObjects' post-compile RPC processing: rewrites a compiled assembly in
// place so that each [Rpc] method of its NetworkBehaviours first hands the call to the Netcode runtime,
// which sends it to its target or runs it here. Run: NetcodePatcher <assembly.dll> (its .pdb beside it
// is rewritten too).
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace NetcodePatcher
{
    internal static class Program
    {
        private const string RpcAttribute = "Unity.Netcode.RpcAttribute";
        private const string NetworkBehaviour = "Unity.Netcode.NetworkBehaviour";
        private const string Entry = "__SendRpc";

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NetcodePatcher <assembly.dll>");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            string pdbPath = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdbPath);
            // Read from memory, so the files can be written over in place.
            var parameters = new ReaderParameters { ReadSymbols = symbols };
            if (symbols)
            {
                parameters.SymbolReaderProvider = new PortablePdbReaderProvider();
                parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdbPath));
            }
            using (ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), parameters))
            {
                TypeReference behaviour = module.GetTypeReferences().FirstOrDefault(type => type.FullName == NetworkBehaviour);
                if (behaviour == null)
                    return 0;
                // bool NetworkBehaviour.__SendRpc(RuntimeMethodHandle method, object[] arguments)
                var entry = new MethodReference(Entry, module.TypeSystem.Boolean, behaviour) { HasThis = true };
                entry.Parameters.Add(new ParameterDefinition(new TypeReference("System", "RuntimeMethodHandle", module, module.TypeSystem.CoreLibrary, true)));
                entry.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
                int rewritten = 0;
                foreach (TypeDefinition type in module.GetTypes())
                {
                    foreach (MethodDefinition method in type.Methods)
                    {
                        if (!method.HasBody || !method.CustomAttributes.Any(attribute => attribute.AttributeType.FullName == RpcAttribute))
                            continue;
                        if (method.IsStatic || method.HasGenericParameters || method.ReturnType.MetadataType != MetadataType.Void ||
                            method.Parameters.Any(parameter => parameter.ParameterType.IsByReference) || !DerivesFrom(type, NetworkBehaviour))
                        {
                            Console.Error.WriteLine($"error: {method.FullName}: an [Rpc] method must be a void, non-generic instance method of a NetworkBehaviour with no ref or out parameters.");
                            return 1;
                        }
                        // Already rewritten when the compile was skipped.
                        if (method.Body.Instructions.Any(instruction => instruction.Operand is MethodReference called && called.Name == Entry))
                            continue;
                        AddPrologue(method, entry);
                        rewritten++;
                    }
                }
                if (rewritten == 0)
                    return 0;
                module.Write(path, new WriterParameters { WriteSymbols = symbols });
                Console.WriteLine($"NetcodePatcher: {rewritten} RPC method(s) rewritten in {Path.GetFileName(path)}");
            }
            return 0;
        }

        /// <summary>
        /// Puts before the body: if (this.__SendRpc(methodof(M), new object[] { arg0, arg1, ... })) return;
        /// The runtime returns false only when it runs the call here itself, so the body runs then.
        /// </summary>
        private static void AddPrologue(MethodDefinition method, MethodReference entry)
        {
            ILProcessor il = method.Body.GetILProcessor();
            Instruction body = method.Body.Instructions[0];
            Instruction start = il.Create(OpCodes.Ldarg_0);
            il.InsertBefore(body, start);
            il.InsertBefore(body, il.Create(OpCodes.Ldtoken, method));
            il.InsertBefore(body, il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
            il.InsertBefore(body, il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object));
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                il.InsertBefore(body, il.Create(OpCodes.Dup));
                il.InsertBefore(body, il.Create(OpCodes.Ldc_I4, parameter.Index));
                il.InsertBefore(body, il.Create(OpCodes.Ldarg, parameter));
                if (parameter.ParameterType.IsValueType)
                    il.InsertBefore(body, il.Create(OpCodes.Box, parameter.ParameterType));
                il.InsertBefore(body, il.Create(OpCodes.Stelem_Ref));
            }
            il.InsertBefore(body, il.Create(OpCodes.Call, entry));
            il.InsertBefore(body, il.Create(OpCodes.Brfalse, body));
            il.InsertBefore(body, il.Create(OpCodes.Ret));
            method.Body.OptimizeMacros();
            // The prologue takes the line of the body's first sequence point (the opening brace).
            SequencePoint first = method.DebugInformation.SequencePoints.FirstOrDefault();
            if (first != null)
                method.DebugInformation.SequencePoints.Insert(0, new SequencePoint(start, first.Document)
                {
                    StartLine = first.StartLine, StartColumn = first.StartColumn, EndLine = first.EndLine, EndColumn = first.EndColumn
                });
        }

        /// <summary>Follows the base types declared in this module up to one named baseName.</summary>
        private static bool DerivesFrom(TypeDefinition type, string baseName)
        {
            for (TypeReference current = type.BaseType; current != null; current = (current as TypeDefinition)?.BaseType)
                if (current.FullName == baseName)
                    return true;
            return false;
        }
    }
}

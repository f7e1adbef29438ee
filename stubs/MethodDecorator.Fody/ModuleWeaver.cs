// Stand-in for the MethodDecorator.Fody weaver, which NuGet does not serve here; written from what
// LogAspect needs. Every method that carries an attribute implementing IMethodDecorator is made to
// create that attribute, call Init and OnEntry, run its original body, then call OnExit, or
// OnException and rethrow.
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System.Collections.Generic;
using System.Linq;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string DecoratorInterface = "MethodDecorator.Fody.Interfaces.IMethodDecorator";

    public override bool ShouldCleanReference => false;

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "mscorlib";
        yield return "netstandard";
    }

    public override void Execute()
    {
        var getMethodFromHandle = ModuleDefinition.ImportReference(FindTypeDefinition("System.Reflection.MethodBase").Methods
            .First(m => m.Name == "GetMethodFromHandle" && m.Parameters.Count == 2));
        var exceptionType = ModuleDefinition.ImportReference(FindTypeDefinition("System.Exception"));
        foreach (var method in ModuleDefinition.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).ToList())
        {
            // Only attributes on the method itself are read, and only the first one whose type, or
            // a base type, implements IMethodDecorator. Module and assembly attributes, which
            // MethodDecorator.Fody also applies, are not handled in this stub.
            var attributeType = method.CustomAttributes.Select(a => a.AttributeType.Resolve())
                .FirstOrDefault(t => FindDecoratorInterface(t) != null);
            if (attributeType != null)
                Decorate(method, attributeType, getMethodFromHandle, exceptionType);
        }
    }

    private static TypeDefinition FindDecoratorInterface(TypeDefinition type)
    {
        for (; type != null; type = type.BaseType?.Resolve())
        {
            var found = type.Interfaces.FirstOrDefault(i => i.InterfaceType.FullName == DecoratorInterface);
            if (found != null)
                return found.InterfaceType.Resolve();
        }
        return null;
    }

    private void Decorate(MethodDefinition method, TypeDefinition attributeType, MethodReference getMethodFromHandle, TypeReference exceptionType)
    {
        var decoratorInterface = FindDecoratorInterface(attributeType);
        MethodReference Member(string name) => ModuleDefinition.ImportReference(decoratorInterface.Methods.First(m => m.Name == name));
        var body = method.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var decorator = new VariableDefinition(ModuleDefinition.ImportReference(attributeType));
        var exception = new VariableDefinition(exceptionType);
        body.Variables.Add(decorator);
        body.Variables.Add(exception);
        VariableDefinition result = null;
        if (method.ReturnType.MetadataType != MetadataType.Void)
        {
            result = new VariableDefinition(method.ReturnType);
            body.Variables.Add(result);
        }

        // After the try block: OnExit, then return the saved value.
        var exit = il.Create(OpCodes.Ldloc, decorator);
        var tail = new List<Instruction> { exit, il.Create(OpCodes.Callvirt, Member("OnExit")) };
        if (result != null)
            tail.Add(il.Create(OpCodes.Ldloc, result));
        tail.Add(il.Create(OpCodes.Ret));

        // Each return of the original body saves its value and leaves the try block.
        foreach (var ret in body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToList())
        {
            if (result != null)
            {
                ret.OpCode = OpCodes.Stloc;
                ret.Operand = result;
                il.InsertAfter(ret, il.Create(OpCodes.Leave, exit));
            }
            else
            {
                ret.OpCode = OpCodes.Leave;
                ret.Operand = exit;
            }
        }

        // catch (Exception exception) { decorator.OnException(exception); throw; }
        var handler = new[]
        {
            il.Create(OpCodes.Stloc, exception),
            il.Create(OpCodes.Ldloc, decorator),
            il.Create(OpCodes.Ldloc, exception),
            il.Create(OpCodes.Callvirt, Member("OnException")),
            il.Create(OpCodes.Rethrow)
        };

        // decorator = new Attribute(); decorator.Init(this or null, method, args); decorator.OnEntry();
        var prologue = new List<Instruction>
        {
            il.Create(OpCodes.Newobj, ModuleDefinition.ImportReference(attributeType.GetConstructors().First(c => !c.IsStatic && !c.HasParameters))),
            il.Create(OpCodes.Stloc, decorator),
            il.Create(OpCodes.Ldloc, decorator),
            il.Create(method.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldtoken, method),
            il.Create(OpCodes.Ldtoken, method.DeclaringType),
            il.Create(OpCodes.Call, getMethodFromHandle),
            il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
            il.Create(OpCodes.Newarr, TypeSystem.ObjectReference)
        };
        foreach (var parameter in method.Parameters)
        {
            prologue.Add(il.Create(OpCodes.Dup));
            prologue.Add(il.Create(OpCodes.Ldc_I4, parameter.Index));
            prologue.Add(il.Create(OpCodes.Ldarg, parameter));
            if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter)
                prologue.Add(il.Create(OpCodes.Box, parameter.ParameterType));
            prologue.Add(il.Create(OpCodes.Stelem_Ref));
        }
        prologue.Add(il.Create(OpCodes.Callvirt, Member("Init")));
        prologue.Add(il.Create(OpCodes.Ldloc, decorator));
        prologue.Add(il.Create(OpCodes.Callvirt, Member("OnEntry")));

        var tryStart = body.Instructions[0];
        foreach (var instruction in prologue)
            il.InsertBefore(tryStart, instruction);
        foreach (var instruction in handler.Concat(tail))
            il.Append(instruction);
        body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Catch)
        {
            TryStart = tryStart,
            TryEnd = handler[0],
            HandlerStart = handler[0],
            HandlerEnd = exit,
            CatchType = exceptionType
        });
        body.InitLocals = true;
        body.OptimizeMacros();
    }
}

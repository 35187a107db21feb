// The helper library's short example: GalsaBexExample.exe METHOD [ARG...] calls that public method of
// CGalsaBex with the arguments converted to its parameter types, and prints what it returns.
using System;
using System.Linq;
using System.Reflection;
using GalsaBex;

static class Program
{
    static void Main(string[] args)
    {
        CGalsaBex galsaBex = CGalsaBex.getInstance();
        galsaBex.SetRegistryKeyLocation("Software\\AlnoNor\\AlnoNor HTML From SolidWorks 2017", "ExeFileName");
        MethodInfo method = typeof(CGalsaBex).GetMethod(args[0]);
        object[] values = method.GetParameters()
            .Select(parameter => parameter.Position + 1 < args.Length ? Convert.ChangeType(args[parameter.Position + 1], parameter.ParameterType) : parameter.DefaultValue)
            .ToArray();
        object result = method.Invoke(galsaBex, values);
        if (result != null)
        {
            Console.WriteLine(result);
        }
    }
}

// Stand-in for the SDILReader IL reader that src/spike.cs calls and that no registry serves.
// It holds only the member that is called, and hands the reading on to Mono.Cecil.
using System.Reflection;
using System.Text;
using Mono.Cecil;

namespace Support.ILConverter.SDILReader
{
    public static class MethodBodyReader
    {
        /// <summary>
        /// Returns the IL of the method, one instruction a line with its offset, opcode and
        /// operand, for example "IL_0001: ldarg.2".
        /// </summary>
        public static string GetBodyCode(MethodInfo mi)
        {
            using (ModuleDefinition module = ModuleDefinition.ReadModule(mi.Module.FullyQualifiedName))
            {
                MethodDefinition method = (MethodDefinition)module.LookupToken(mi.MetadataToken);
                StringBuilder code = new StringBuilder();
                if (method.HasBody)
                    foreach (var instruction in method.Body.Instructions)
                        code.AppendLine(instruction.ToString());
                return code.ToString();
            }
        }
    }
}

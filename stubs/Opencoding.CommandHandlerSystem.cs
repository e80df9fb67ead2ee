// Small working replacement for the in-game developer console's command system
// (Opencoding.CommandHandlerSystem), written for this project: [CommandHandler] marks methods and
// properties, registered objects expose them, and Run executes a typed line on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Opencoding.CommandHandlerSystem
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class CommandHandlerAttribute : Attribute
    {
    }

    public static class CommandHandlers
    {
        static readonly Dictionary<string, (object Target, MemberInfo Member)> _commands = new Dictionary<string, (object, MemberInfo)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records the object's [CommandHandler] members, public or not, by name.
        /// </summary>
        public static void RegisterCommandHandlers(object target)
        {
            foreach (var member in target.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (member.IsDefined(typeof(CommandHandlerAttribute)))
                    _commands[member.Name] = (target, member);
            }
        }

        public static void UnregisterCommandHandlers(object target)
        {
            foreach (var name in _commands.Where(c => c.Value.Target == target).Select(c => c.Key).ToArray())
                _commands.Remove(name);
        }

        /// <summary>
        /// Runs "Name arg1 arg2": a method with its arguments converted to its parameter types
        /// (missing optional ones take their defaults), a property read with no argument and set
        /// with one. The result, or what went wrong, is written to the log.
        /// </summary>
        public static void Run(string commandLine)
        {
            var words = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !_commands.TryGetValue(words[0], out var command))
            {
                Debug.LogWarning("unknown command: " + commandLine);
                return;
            }
            var args = words.Skip(1).ToArray();
            try
            {
                object result;
                if (command.Member is PropertyInfo property)
                {
                    if (args.Length > 0)
                        property.SetValue(command.Target, Convert(args[0], property.PropertyType));
                    result = property.GetValue(command.Target);
                }
                else
                {
                    var method = (MethodInfo)command.Member;
                    var parameters = method.GetParameters();
                    if (args.Length > parameters.Length || parameters.Skip(args.Length).Any(p => !p.IsOptional))
                    {
                        Debug.LogWarning("usage: " + method.Name + " " + string.Join(" ", parameters.Select(p => p.Name)));
                        return;
                    }
                    var values = parameters.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
                    result = method.Invoke(command.Target, values);
                    if (method.ReturnType == typeof(void))
                        result = "done";
                }
                Debug.Log(words[0] + ": " + result);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogWarning(words[0] + " failed: " + ex.InnerException.Message);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Debug.LogWarning(words[0] + ": " + ex.Message);
            }
        }

        static object Convert(string value, Type type)
        {
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

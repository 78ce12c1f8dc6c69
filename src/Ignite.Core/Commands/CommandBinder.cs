/*
 * Builds a callable command handler from a reflected method and converts console words into typed
 * parameter values. Bind checks the method's return type once, then returns a delegate that on
 * each call fills the arguments from the context, invokes the method and maps its return value
 * into a CommandResult. Argument problems are raised as CommandBindingException inside
 * BuildArguments, ConvertArgument, ParseBool and ParseDuration. Bind catches them and turns them
 * into failed results, so a bad word never reaches the method itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ignite.Commands;

namespace Ignite.Core.Commands;

/// <summary>
/// Turns a method's parameter list into something that can be called with a line of
/// console text, and turns whatever the method returns into a <see cref="CommandResult"/>.
/// </summary>
/// <remarks>
/// <para>
/// Each parameter is filled in order from the words after the command name. A method may
/// take the command context as a parameter, and a <c>string[]</c> for whatever was
/// left over.
/// </para>
/// <para>
/// Return types other than void, string, <see cref="CommandResult"/>, <c>Task</c> and
/// <c>Task&lt;CommandResult&gt;</c> are refused when the command is bound rather than ignored.
/// </para>
/// </remarks>
internal static class CommandBinder
{
    public static Func<ICommandContext, Task<CommandResult>> Bind(
        object target,
        MethodInfo method,
        string commandName)
    {
        var parameters = method.GetParameters();
        // The return type is checked here rather than inside the delegate, so an unsupported
        // return type throws when the command is bound, before anyone runs it.
        ValidateReturnType(method, commandName);

        return async ctx =>
        {
            object?[] args;
            try
            {
                args = BuildArguments(parameters, ctx);
            }
            catch (CommandBindingException ex)
            {
                // Only binding errors are turned into a failure here; an exception thrown by the
                // method itself comes out of Invoke wrapped in a TargetInvocationException and
                // propagates to the caller.
                return CommandResult.Fail(ex.Message);
            }

            object? result = method.Invoke(target, args);

            switch (result)
            {
                // This case must come before the plain Task case, because a Task<CommandResult> is
                // also a Task and would otherwise have its result thrown away.
                case Task<CommandResult> typed:
                    return await typed.ConfigureAwait(false);
                case Task task:
                    await task.ConfigureAwait(false);
                    return CommandResult.Ok();
                case CommandResult direct:
                    return direct;
                case null:
                    return CommandResult.Ok();
                default:
                    // A string return lands here and becomes the message of a successful result.
                    return CommandResult.Ok(result.ToString());
            }
        };
    }

    private static void ValidateReturnType(MethodInfo method, string commandName)
    {
        Type t = method.ReturnType;

        var supported = t == typeof(void)
            || t == typeof(Task)
            || t == typeof(CommandResult)
            || t == typeof(Task<CommandResult>)
            || t == typeof(string);

        if (!supported)
        {
            throw new InvalidOperationException(
                $"Command '{commandName}' returns {t.Name}, which is not supported. " +
                "Use void, string, CommandResult, Task or Task<CommandResult>.");
        }
    }

    /// <summary>
    /// Words are consumed left to right and skipped by context parameters. Words beyond the last
    /// parameter are ignored without error.
    /// </summary>
    private static object?[] BuildArguments(ParameterInfo[] parameters, ICommandContext ctx)
    {
        var args = new object?[parameters.Length];
        var wordIndex = 0;

        for (var i = 0; i < parameters.Length; i++)
        {
            ParameterInfo p = parameters[i];

            if (p.ParameterType == typeof(ICommandContext))
            {
                args[i] = ctx;
                continue;
            }

            if (p.ParameterType == typeof(string[]))
            {
                // Everything not yet consumed, so "msg friend hi there" hands over "hi" and "there".
                args[i] = ctx.Arguments.Skip(wordIndex).ToArray();
                // Marking every word as used makes any later parameter fall through to its default
                // value or to the missing-argument error.
                wordIndex = ctx.Arguments.Count;
                continue;
            }

            if (wordIndex >= ctx.Arguments.Count)
            {
                if (p.HasDefaultValue)
                {
                    args[i] = p.DefaultValue;
                    continue;
                }

                throw new CommandBindingException($"Missing required argument '{p.Name}'.");
            }

            // The post-increment moves to the next word only after a parameter has actually taken
            // one.
            args[i] = ConvertArgument(ctx.Arguments[wordIndex++], p);
        }

        return args;
    }

    private static object? ConvertArgument(string raw, ParameterInfo p)
    {
        // Unwrapping Nullable lets an int? parameter accept "5" through the same int branch.
        Type target = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;

        try
        {
            if (target == typeof(string))
            {
                return raw;
            }
            if (target == typeof(bool))
            {
                return ParseBool(raw, p);
            }
            if (target == typeof(int))
            {
                return int.Parse(raw, CultureInfo.InvariantCulture);
            }
            if (target == typeof(long))
            {
                return long.Parse(raw, CultureInfo.InvariantCulture);
            }
            if (target == typeof(double))
            {
                return double.Parse(raw, CultureInfo.InvariantCulture);
            }
            if (target == typeof(TimeSpan))
            {
                return ParseDuration(raw, p);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(raw);
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, raw, ignoreCase: true);
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            // The message uses the runtime type name, so an int parameter given "abc" reports
            // "must be a valid int32, got 'abc'".
            throw new CommandBindingException($"Argument '{p.Name}' must be a valid {target.Name.ToLowerInvariant()}, got '{raw}'.");
        }

        // Reached only when no branch matched, so a parameter type outside the list fails each
        // time the command runs, not at bind time.
        throw new CommandBindingException($"Parameter '{p.Name}' has unsupported type {target.Name}.");
    }

    /// <summary>
    /// Lowercasing first makes the match case-insensitive, so "YES" and "Off" are accepted.
    /// </summary>
    private static bool ParseBool(string raw, ParameterInfo p) => raw.ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" or "y" => true,
        "false" or "no" or "off" or "0" or "n" => false,
        _ => throw new CommandBindingException($"Argument '{p.Name}' must be true or false, got '{raw}'."),
    };

    internal static TimeSpan ParseDuration(string raw, ParameterInfo p)
    {
        // A bare number is seconds.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return TimeSpan.FromSeconds(seconds);
        }

        // This check comes after the bare-number check, so "10" means 10 seconds rather than
        // TimeSpan's reading of it as 10 days, while "1:30:00" gives 1.5 hours.
        if (TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out TimeSpan span))
        {
            return span;
        }

        // "10m", "2h", "1d"
        if (raw.Length >= 2 && double.TryParse(raw.AsSpan(0, raw.Length - 1), CultureInfo.InvariantCulture, out var n))
        {
            // The last character picks the unit and the rest is the number, so "10m" gives 10
            // minutes and "1.5h" gives 90 minutes. "10x" is rejected as an unknown unit.
            return raw[^1] switch
            {
                's' or 'S' => TimeSpan.FromSeconds(n),
                'm' or 'M' => TimeSpan.FromMinutes(n),
                'h' or 'H' => TimeSpan.FromHours(n),
                'd' or 'D' => TimeSpan.FromDays(n),
                _ => throw new CommandBindingException($"Argument '{p.Name}': unknown duration unit '{raw[^1]}'. Use s, m, h or d."),
            };
        }

        throw new CommandBindingException($"Argument '{p.Name}' must be a duration such as 30s, 10m or 1:30:00, got '{raw}'.");
    }
}

/// <summary>
/// Marks argument errors that Bind turns into a failed CommandResult, as distinct from other
/// exceptions, which it lets through.
/// </summary>
internal sealed class CommandBindingException : Exception
{
    public CommandBindingException(string message) : base(message) { }
}

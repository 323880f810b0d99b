/*
 * Marks a patch class with the game type and member it targets, as the patch classes here use it.
 * AllowMultiple lets one class carry several targets, and Inherited false keeps the mark off
 * subclasses. Each shorter constructor with arguments chains into the four-argument one,
 * defaulting Args to null and Kind to GamePatchKind.Method. The parameterless one leaves all four
 * properties at their defaults. GamePatchException only pairs a message with an inner exception.
 */
using System;

namespace RenriMex.NativeKit
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public Type Type { get; }
        public string Member { get; }
        public Type[] Args { get; }
        public GamePatchKind Kind { get; }

        public GamePatchAttribute()
        {
        }

        public GamePatchAttribute(Type type, string member)
            : this(type, member, null, GamePatchKind.Method)
        {
        }

        public GamePatchAttribute(Type type, string member, Type[] args)
            : this(type, member, args, GamePatchKind.Method)
        {
        }

        public GamePatchAttribute(Type type, string member, GamePatchKind kind)
            : this(type, member, null, kind)
        {
        }

        public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
        {
            Type = type;
            Member = member;
            Args = args;
            Kind = kind;
        }
    }

    internal sealed class GamePatchException : Exception
    {
        public GamePatchException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

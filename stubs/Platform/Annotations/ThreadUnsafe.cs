// Stand-in for the IDE platform's thread-safety annotation (JetBrains.Annotations.ThreadUnsafeAttribute)
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class ThreadUnsafeAttribute : Attribute { }
}

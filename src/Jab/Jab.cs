using System.CodeDom.Compiler;
namespace Jab {
   /// <summary>Provide <c>T</c> instances that are not available within a scope and were not explicitly registered.</summary>
   [GeneratedCode("Jab", null)]
   interface IServiceProvider<T> { T GetService(); }

   /// <summary>Provide named <c>T</c> instances that are neither explicitly registered nor available within a specific scope.</summary>
   [GeneratedCode("Jab", null)]
   interface INamedServiceProvider<T> { T GetService(string name); }
}

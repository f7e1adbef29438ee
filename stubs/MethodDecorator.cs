// Stand-in for MethodDecorator.Fody's interface assembly, which NuGet does not serve here. The weaver
// that calls these members is in MethodDecorator.Fody/.
using System;
using System.Reflection;

namespace MethodDecorator.Fody.Interfaces
{
    public interface IMethodDecorator
    {
        void Init(object instance, MethodBase method, object[] args);
        void OnEntry();
        void OnExit();
        void OnException(Exception exception);
    }
}

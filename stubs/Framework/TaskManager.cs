// Stand-in for the framework's task manager: runs a piece of work on the thread pool, labelled with the
// identifier and description of whoever asked for it.
namespace Solribex.Framework.Modelo;

public static class TaskManager
{
    public static Task Run(Action trabalho, int id, string descricao) => Task.Run(trabalho);
}

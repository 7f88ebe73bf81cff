namespace Lanrera.Windows.WorkflowEngine.Executors;

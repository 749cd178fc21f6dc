namespace ElleTra;

static class Program
{[STAThread]static void Main(string[] args)
{
 ApplicationConfiguration.Initialize();
 // Unhandled UI-thread exceptions show a message instead of terminating the app.
 Application.ThreadException+=(_,e)=>MessageBox.Show("No se pudo completar la operación. Cierra la sesión y vuelve a intentarlo.\n"+e.Exception.Message,"ElleTra");
 // The --host argument starts the customer-only window with a fixed server.
 Application.Run(new MainWindow(args.Contains("--host")));
}}

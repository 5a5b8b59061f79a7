/*
 * Hooks AssemblyResolve before starting App.Main, so any assembly the runtime cannot find is
 * looked up among the resources embedded in this executable. The handler turns the requested name
 * into a resource name and loads that resource's bytes as an assembly. If no resource matches, it
 * returns null and resolution fails as usual.
 */
using System;
using System.Windows;
using System.Reflection;

namespace WindPro_WR3_DataLog_DL
{
    class Program
    {
        [STAThread()]
        public static void Main()
        {
            // Subscribe to the AssemblyResolve event.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            // Runs only after the handler is registered, so any embedded dependency that App needs
            // can already be resolved.
            App.Main();
        }
        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            //Get the Name of the AssemblyFile
            var name = new AssemblyName(args.Name);
            var dllName = name.Name + ".dll";

            //注意！這裡動態對應的 dll 檔名，都要取得先 : 項目【屬性】【資源】，新增檔案，加入 dll，再指定為【內嵌資源】
            //並且，注意這裡的對應命名
            if (name.CultureInfo != null && !name.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                // A satellite request is looked for under a culture prefix: culture zh-TW and name
                // Foo.resources give "zh-TW\Foo.resources.dll".
                dllName = String.Format("{0}\\{1}", name.CultureInfo, dllName);
            }

            //Load assemblies
            using (System.IO.Stream stream = thisAssembly.GetManifestResourceStream(dllName))
            {
                // No embedded resource has that name, so the handler declines and another handler
                // or the default probing decides.
                if (stream == null) return null;

                var assemblyData = new Byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return Assembly.Load(assemblyData);
            }
        }
    }
}

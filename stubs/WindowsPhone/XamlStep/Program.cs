// Stand-in for the phone SDK's XAML compiler: turns each .xaml with x:Class into a partial class with its named fields and InitializeComponent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

// Usage: XamlStep --project=DIR --namespace=NS --out=DIR [--page-root=src] [--ref=X.dll]... a.xaml b.xaml ...
// (or XamlStep @file with one argument a line). Files are relative to the project folder.
static class XamlStep
{
    const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
    static readonly string[] Presentation = { "http://schemas.microsoft.com/winfx/2006/xaml/presentation", "http://schemas.microsoft.com/client/2007" };
    // CLR namespaces behind the default XAML namespace, in lookup order.
    static readonly string[] DefaultNs = { "System.Windows.Controls", "System.Windows", "System.Windows.Controls.Primitives", "System.Windows.Media",
        "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Documents", "System.Windows.Data", "System.Windows.Input" };
    // Used when the references don't tell (or none are given); anything else is taken as System.Windows.Controls.
    static readonly Dictionary<string, string> KnownNs = new[] {
        "System.Windows:Style Setter DataTemplate ResourceDictionary VisualStateGroup VisualState VisualTransition Application",
        "System.Windows.Media.Animation:Storyboard DoubleAnimation ColorAnimation PointAnimation ObjectAnimationUsingKeyFrames DoubleAnimationUsingKeyFrames ColorAnimationUsingKeyFrames DiscreteObjectKeyFrame EasingDoubleKeyFrame LinearDoubleKeyFrame DiscreteDoubleKeyFrame SplineDoubleKeyFrame CubicEase QuadraticEase QuarticEase QuinticEase ExponentialEase SineEase BackEase ElasticEase BounceEase PowerEase CircleEase",
        "System.Windows.Media:SolidColorBrush LinearGradientBrush RadialGradientBrush GradientStop ImageBrush VideoBrush ScaleTransform TranslateTransform RotateTransform SkewTransform CompositeTransform MatrixTransform TransformGroup PlaneProjection FontFamily",
        "System.Windows.Media.Imaging:BitmapImage WriteableBitmap",
        "System.Windows.Shapes:Rectangle Ellipse Path Line Polygon Polyline",
        "System.Windows.Documents:Paragraph Run Hyperlink LineBreak Bold Italic Underline Span InlineUIContainer",
        "System.Windows.Controls.Primitives:Popup ScrollBar Thumb ToggleButton RepeatButton",
        "System.Windows.Data:Binding CollectionViewSource", "System.Windows.Input:InputScope InputScopeName",
    }.SelectMany(l => l.Split(':')[1].Split(' ').Select(t => (t, ns: l.Split(':')[0]))).ToDictionary(p => p.t, p => p.ns);
    static readonly string[] NotPages = { "Application", "UserControl", "ResourceDictionary" };

    static HashSet<string> refTypes; // public top-level types of the references, or null

    static int Main(string[] argv)
    {
        if (argv.Length == 1 && argv[0].StartsWith('@')) argv = File.ReadAllLines(argv[0].Substring(1)).Where(l => l.Trim().Length > 0).ToArray();
        string project = ".", rootNs = "", outDir = null, pageRoot = "";
        var refs = new List<string>(); var files = new List<string>();
        foreach (var a in argv)
        {
            string v = a.Contains('=') ? a.Substring(a.IndexOf('=') + 1) : null;
            if (a.StartsWith("--project=")) project = v;
            else if (a.StartsWith("--namespace=")) rootNs = v;
            else if (a.StartsWith("--out=")) outDir = v;
            else if (a.StartsWith("--page-root=")) pageRoot = v.Trim('/', '\\');
            else if (a.StartsWith("--ref=")) refs.Add(v);
            else files.Add(a);
        }
        if (outDir == null) { Console.Error.WriteLine("usage: XamlStep --project=DIR --namespace=NS --out=DIR [--page-root=DIR] [--ref=X.dll]... files.xaml"); return 2; }
        if (refs.Count > 0) refTypes = ReadTypes(refs);
        project = Path.GetFullPath(project); outDir = Path.GetFullPath(outDir);
        var written = new List<string>(); var pages = new StringBuilder(); int errors = 0;
        foreach (var f in files.Select(f => Path.GetFullPath(Path.Combine(project, f))).Distinct().OrderBy(f => f, StringComparer.Ordinal))
        {
            string rel = Path.GetRelativePath(project, f).Replace('\\', '/');
            try
            {
                var root = XDocument.Load(f, LoadOptions.SetLineInfo).Root;
                string cls = (string)root.Attribute(XName.Get("Class", X));
                if (cls == null) continue; // e.g. Themes/Generic.xaml
                string code = Generate(root, cls, File.Exists(f + ".cs") ? StripComments(File.ReadAllText(f + ".cs")) : null, rel);
                string outFile = Path.Combine(outDir, Path.ChangeExtension(rel, ".g.cs"));
                WriteIfChanged(outFile, code); written.Add(outFile);
                if (!NotPages.Contains(root.Name.LocalName))
                {
                    string uri = "/" + (pageRoot.Length > 0 && rel.StartsWith(pageRoot + "/") ? rel.Substring(pageRoot.Length + 1) : rel);
                    pages.Append($"            global::System.Windows.Navigation.PageRegistry.Register({Lit(uri)}, typeof(global::{cls}));\n");
                }
            }
            catch (Exception e) when (e is XmlException || e is XamlError)
            {
                int line = (e as XmlException)?.LineNumber ?? (e as XamlError).Line;
                Console.WriteLine($"{f}({line},1): error XAMLSTEP: {e.Message}"); errors++;
            }
        }
        if (pages.Length > 0)
        {
            string file = Path.Combine(outDir, "XamlStep.Pages.g.cs");
            string body = $"    internal static class XamlStepPages\n    {{\n        [global::System.Runtime.CompilerServices.ModuleInitializer]\n        internal static void Register()\n        {{\n{pages}        }}\n    }}\n";
            WriteIfChanged(file, Header("the page URIs") + Wrap(rootNs, body)); written.Add(file);
        }
        if (Directory.Exists(outDir)) // drop what earlier runs generated for files gone since
            foreach (var old in Directory.GetFiles(outDir, "*.g.cs", SearchOption.AllDirectories).Except(written)) File.Delete(old);
        Directory.CreateDirectory(outDir);
        string list = Path.Combine(outDir, "XamlStep.files"); // also the build's up-to-date stamp: none after an error
        if (errors > 0) File.Delete(list); else File.WriteAllLines(list, written);
        return errors > 0 ? 1 : 0;
    }

    class XamlError : Exception { public int Line; public XamlError(XObject o, string m) : base(m) { Line = ((IXmlLineInfo)o).LineNumber; } }

    static string Generate(XElement root, string cls, string codeBehind, string rel)
    {
        int dot = cls.LastIndexOf('.');
        string ns = dot < 0 ? "" : cls.Substring(0, dot), name = cls.Substring(dot + 1);
        string baseType = TypeOf(root) ?? throw new XamlError(root, $"unknown root element type {root.Name}");
        var handlers = new HashSet<string>(); var members = new HashSet<string>(); bool hasBase = false;
        if (codeBehind != null)
        {
            foreach (Match m in Regex.Matches(codeBehind, @"\bvoid\s+(\w+)\s*\(\s*[^,()]+,\s*[^,()]+\)")) handlers.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(codeBehind, @"(?m)^[ \t]*(?:(?:private|protected|internal|public|readonly|static|new)\s+)+[\w.<>\[\], ?]+?\s+(\w+)\s*[;={]")) members.Add(m.Groups[1].Value);
            var b = Regex.Match(codeBehind, @"partial\s+class\s+" + name + @"\b[^:{]*:\s*([\w.]+)");
            hasBase = b.Success && !Regex.IsMatch(b.Groups[1].Value.Split('.').Last(), "^I[A-Z]");
        }
        var fields = new StringBuilder(); var init = new StringBuilder();
        var objects = new List<(XElement e, string expr)> { (root, "this") };
        foreach (var e in Objects(root).Prepend(root))
        {
            string n = (string)e.Attribute(XName.Get("Name", X));
            if (n == null) continue;
            string t = TypeOf(e) ?? throw new XamlError(e, $"unknown element type {e.Name} for x:Name {n}");
            if (members.Contains(n)) { init.Append($"            // {n}: declared in the code-behind, not created here\n"); continue; }
            string mod = (string)e.Attribute(XName.Get("FieldModifier", X)) ?? "internal";
            fields.Append($"        {mod.ToLowerInvariant()} global::{t} {n};\n");
            if (e == root) { init.Append($"            this.{n} = this;\n"); continue; }
            init.Append($"            this.{n} = new global::{t}();\n");
            objects.Add((e, "this." + n));
        }
        foreach (var (e, expr) in objects)
        {
            foreach (var a in e.Attributes().Where(a => a.Name.Namespace == XNamespace.None && !a.Name.LocalName.Contains('.')))
            {
                if (a.Name.LocalName == "DataContext" && DataContextExpr(a.Value) is string dc) init.Append($"            {expr}.DataContext = {dc};\n");
                else if (Regex.IsMatch(a.Value, @"^[A-Za-z_]\w*$") && handlers.Contains(a.Value)) init.Append($"            {expr}.{a.Name.LocalName} += this.{a.Value};\n");
                else if (!a.Value.StartsWith("{") && a.Name.LocalName != "DataContext") init.Append($"            global::System.Windows.Markup.XamlRuntime.SetValue({expr}, {Lit(a.Name.LocalName)}, {Lit(a.Value)});\n");
            }
            var pe = e.Elements().FirstOrDefault(c => c.Name.LocalName.EndsWith(".DataContext"))?.Elements().FirstOrDefault();
            if (pe != null) init.Append($"            {expr}.DataContext = {objects.FirstOrDefault(o => o.e == pe).expr ?? New(pe) ?? throw new XamlError(pe, $"unknown element type {pe.Name}")};\n");
            // A property element holding one object of a CLR namespace (a page's ApplicationBar), set when the element has that property.
            foreach (var prop in e.Elements().Where(c => c.Name.LocalName.Contains('.') && !c.Name.LocalName.EndsWith(".DataContext") && c.Name.LocalName != "Interaction.Behaviors"))
            {
                var v = prop.Elements().ToList();
                if (v.Count == 1 && v[0].Name.NamespaceName.StartsWith("clr-namespace:") && v[0].Attribute(XName.Get("Key", X)) == null && !objects.Any(o => o.e == v[0]) && New(v[0]) is string value)
                    init.Append($"            global::System.Windows.Markup.XamlRuntime.SetProperty({expr}, {Lit(prop.Name.LocalName.Split('.')[1])}, {value});\n");
            }
        }
        // As the XAML parser does, an element gets its attributes before its children: a named element directly
        // inside another named one is its child.
        foreach (var (e, expr) in objects)
        {
            var parent = e.Parent;
            while (parent != null && parent.Name.LocalName.Contains('.')) parent = parent.Parent;
            var p = objects.FirstOrDefault(o => o.e == parent && o.e != root);
            if (e != root && p.expr != null) init.Append($"            global::System.Windows.Markup.XamlRuntime.AddChild({p.expr}, {expr});\n");
        }
        // i:Interaction.Behaviors: each behavior is created with its literal attributes and {Binding Path} values
        // (taken from the element's DataContext, kept current) and attached to its element.
        int behaviors = 0;
        foreach (var b in root.DescendantsAndSelf().Where(d => d.Name.LocalName == "Interaction.Behaviors" && !d.Ancestors().Any(a => a.Name.LocalName.EndsWith("Template") || a.Name.LocalName.EndsWith("Style"))).SelectMany(d => d.Elements()))
        {
            var owner = b.Parent.Parent;
            string target = objects.FirstOrDefault(o => o.e == owner).expr ?? throw new XamlError(b, $"the element holding {b.Name.LocalName} needs an x:Name");
            string v = "__behavior" + behaviors++;
            init.Append($"            var {v} = {New(b) ?? throw new XamlError(b, $"unknown behavior type {b.Name}")};\n");
            foreach (var a in b.Attributes().Where(a => a.Name.Namespace == XNamespace.None))
            {
                var m = Regex.Match(a.Value, @"^\{\s*Binding\s*(?:Path\s*=\s*)?([\w.]*)\s*\}$");
                if (m.Success) init.Append($"            global::System.Windows.Markup.XamlRuntime.Bind({v}, {Lit(a.Name.LocalName)}, {target}, {Lit(m.Groups[1].Value)});\n");
                else if (!a.Value.StartsWith("{")) init.Append($"            global::System.Windows.Markup.XamlRuntime.SetValue({v}, {Lit(a.Name.LocalName)}, {Lit(a.Value)});\n");
            }
            init.Append($"            global::System.Windows.Interactivity.Interaction.GetBehaviors({target}).Add({v});\n");
        }
        if (root.Name.LocalName == "Application") // keyed resources of App.xaml
        {
            var res = root.Elements().FirstOrDefault(c => c.Name.LocalName == "Application.Resources")?.Elements();
            if (res != null && res.Count() == 1 && res.First().Name.LocalName == "ResourceDictionary" && res.First().Attribute(XName.Get("Key", X)) == null) res = res.First().Elements();
            foreach (var r in res ?? Enumerable.Empty<XElement>())
            {
                string key = (string)r.Attribute(XName.Get("Key", X)), n = (string)r.Attribute(XName.Get("Name", X));
                if (key == null || r.Name.LocalName.Contains('.')) continue;
                string v = n != null && objects.Any(o => o.e == r) ? "this." + n : New(r);
                init.Append(v == null ? $"            // {key}: {r.Name.LocalName} is not provided by the host stand-in\n" : $"            this.Resources[{Lit(key)}] = {v};\n");
            }
        }
        string ctor = codeBehind == null ? $"        public {name}() {{ InitializeComponent(); }} // no code-behind to call it\n\n" : "";
        string body = $"    partial class {name}{(hasBase ? "" : " : global::" + baseType)}\n    {{\n{fields}        private bool _contentLoaded;\n\n{ctor}" +
            "        [global::System.Diagnostics.DebuggerNonUserCode]\n        public void InitializeComponent()\n        {\n" +
            $"            if (_contentLoaded) return;\n            _contentLoaded = true;\n{init}        }}\n    }}\n";
        return Header(rel) + Wrap(ns, body);
    }

    // Object elements outside templates, styles and design-time namespaces, in document order (property elements are walked through).
    static IEnumerable<XElement> Objects(XElement e)
    {
        foreach (var c in e.Elements())
        {
            string last = c.Name.LocalName.Split('.').Last();
            if (last.EndsWith("Template") || last.EndsWith("Style") || !IsClr(c.Name.NamespaceName)) continue;
            if (!c.Name.LocalName.Contains('.')) yield return c;
            foreach (var d in Objects(c)) yield return d;
        }
    }

    static bool IsClr(string ns) => ns.StartsWith("clr-namespace:") || Presentation.Contains(ns);

    static string TypeOf(XElement e)
    {
        string ns = e.Name.NamespaceName, local = e.Name.LocalName;
        if (ns.StartsWith("clr-namespace:")) return ns.Substring(14).Split(';')[0].Trim() + "." + local;
        if (!Presentation.Contains(ns)) return null;
        string found = refTypes == null ? null : DefaultNs.FirstOrDefault(n => refTypes.Contains(n + "." + local));
        return (found ?? (KnownNs.TryGetValue(local, out var k) ? k : "System.Windows.Controls")) + "." + local;
    }

    // `new T()` for an element, a converted literal for System's value types and strings, null if the host lacks the type.
    static string New(XElement e)
    {
        string t = TypeOf(e);
        if (t == null) return null;
        if (Presentation.Contains(e.Name.NamespaceName) && refTypes != null && !refTypes.Contains(t)) return null;
        if (t.StartsWith("System.") && t.Count(c => c == '.') == 1)
            return $"(global::{t})global::System.Convert.ChangeType({Lit(e.Value)}, typeof(global::{t}), global::System.Globalization.CultureInfo.InvariantCulture)";
        return $"new global::{t}()";
    }

    // {Binding Path, Source={StaticResource Key}} or {StaticResource Key}; other markup isn't evaluated.
    static string DataContextExpr(string v)
    {
        var m = Regex.Match(v, @"^\{\s*StaticResource\s+([^}\s]+)\s*\}$");
        if (m.Success) return $"global::System.Windows.Markup.XamlRuntime.StaticResource({Lit(m.Groups[1].Value)})";
        m = Regex.Match(v, @"^\{\s*Binding\b(.*)\}$");
        var src = Regex.Match(m.Groups[1].Value, @"Source\s*=\s*\{\s*StaticResource\s+([^}\s]+)\s*\}");
        if (!m.Success || !src.Success) return null;
        string path = m.Groups[1].Value.Replace(src.Value, "").Split(',').Select(p => p.Trim())
            .Select(p => p.StartsWith("Path") && p.Contains('=') ? p.Substring(p.IndexOf('=') + 1).Trim() : p.Contains('=') ? "" : p).FirstOrDefault(p => p.Length > 0) ?? "";
        return $"global::System.Windows.Markup.XamlRuntime.StaticResourceBinding({Lit(src.Groups[1].Value)}, {Lit(path)})";
    }

    static HashSet<string> ReadTypes(IEnumerable<string> refs)
    {
        var set = new HashSet<string>();
        foreach (var r in refs.Where(File.Exists))
            try
            {
                using var pe = new PEReader(File.OpenRead(r));
                if (!pe.HasMetadata) continue;
                var md = pe.GetMetadataReader();
                foreach (var h in md.TypeDefinitions)
                {
                    var t = md.GetTypeDefinition(h);
                    if ((t.Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public)
                        set.Add(md.GetString(t.Namespace) + "." + md.GetString(t.Name).Split('`')[0]);
                }
            }
            catch (BadImageFormatException) { }
        return set;
    }

    static string StripComments(string s) => Regex.Replace(s, @"/\*.*?\*/|//[^\n]*", "", RegexOptions.Singleline);
    static string Lit(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
    static string Header(string what) => $"// Stand-in for the phone SDK's XAML compiler: generated by stubs/WindowsPhone/XamlStep from {what}.\n// <auto-generated/>\n";
    static string Wrap(string ns, string body) => ns.Length == 0 ? body : $"namespace {ns}\n{{\n{body}}}\n";

    static void WriteIfChanged(string file, string text)
    {
        if (File.Exists(file) && File.ReadAllText(file) == text) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }
}

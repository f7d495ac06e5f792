/*
 * Turns the parsed AL objects in the symbol table into a flat list of graph nodes and a list of
 * edges. Build first adds one package node per distinct extension id. It then walks every object
 * to add the object's node, its BELONGS_TO edge, kind-specific structural edges, and child nodes
 * for fields, procedures and triggers. Procedures and triggers then get usage, call and
 * field-access edges, with receivers resolved through a case-insensitive variable map that
 * includes implicit Rec/xRec. Edges point at targets only through composed id strings, so the id
 * formats used when nodes are created and when edges are aimed must stay identical.
 */
using BusinessCentralGraphIndexer.Analysis;
using BusinessCentralGraphIndexer.Graph.Model;
using BusinessCentralGraphIndexer.Parsing.Ast;

namespace BusinessCentralGraphIndexer.Graph;

public sealed class GraphBuilder
{
    /// <summary>
    /// Supplies the (source file, object) pairs, and Build enumerates them twice: once for packages
    /// and once for objects.
    /// </summary>
    private readonly SymbolTable _symbols;
    /// <summary>
    /// Resolves type references, names and event subscriber targets to objects; every caller treats
    /// a null result as "no edge" rather than an error.
    /// </summary>
    private readonly SymbolResolver _resolver;

    public GraphBuilder(SymbolTable symbols, SymbolResolver resolver)
    {
        _symbols = symbols;
        _resolver = resolver;
    }

    /// <summary>
    /// Package nodes come first, then each object followed by its children. An empty symbol table
    /// yields two empty lists, and nothing here removes repeated object ids.
    /// </summary>
    public (IReadOnlyList<GraphNode> Nodes, IReadOnlyList<GraphEdge> Edges) Build()
    {
        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();

        // This pass is separate so each package node is added once, even though many files share
        // an extension id.
        BuildAppPackageNodes(nodes);

        foreach (var (sourceFile, alObj) in _symbols.All)
        {
            BuildObject(sourceFile, alObj, nodes, edges);
        }

        return (nodes, edges);
    }

    private void BuildAppPackageNodes(List<GraphNode> nodes)
    {
        // Case-insensitive, so extension ids differing only in case collapse into one node, whose
        // properties come from the first file seen with that id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (sourceFile, _) in _symbols.All)
        {
            // Files without an extension id get no package node, and BuildObject likewise skips
            // their BELONGS_TO edge, so no edge points at a missing package.
            if (string.IsNullOrEmpty(sourceFile.ExtensionId)) continue;
            if (!seen.Add(sourceFile.ExtensionId)) continue;
            var nodeId = AppPackageNodeId(sourceFile.ExtensionId);
            nodes.Add(new GraphNode
            {
                Label = "AppPackage",
                NodeId = nodeId,
                Properties = new Dictionary<string, object?>
                {
                    ["extensionId"] = sourceFile.ExtensionId,
                    ["extensionName"] = sourceFile.ExtensionName,
                    ["extensionPublisher"] = sourceFile.ExtensionPublisher,
                    ["extensionVersion"] = sourceFile.ExtensionVersion,
                    ["isExternal"] = sourceFile.IsExternal
                }
            });
        }
    }

    /// <summary>
    /// Adds the object node, then takes at most one structural branch, chosen by the first matching
    /// type test. A page or report whose SourceTable is null matches no later test and gets no
    /// structural edge. Procedures and triggers are added for every kind.
    /// </summary>
    private void BuildObject(
        AlSourceFile sourceFile,
        AlObject alObj,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // The id comes from the kind's enum name, the object number and the name. For example, a
        // Table 18 named Customer gives "Table:18:Customer".
        var nodeId = ObjectNodeId(alObj);
        var label = ObjectLabel(alObj.Kind);

        nodes.Add(new GraphNode
        {
            Label = label,
            NodeId = nodeId,
            Properties = new Dictionary<string, object?>
            {
                ["objectId"] = alObj.ObjectId,
                ["name"] = alObj.Name,
                ["filePath"] = sourceFile.FilePath,
                ["startLine"] = alObj.StartLine,
                ["endLine"] = alObj.EndLine,
                ["isExternal"] = sourceFile.IsExternal,
                ["extensionId"] = sourceFile.ExtensionId,
                ["extensionName"] = sourceFile.ExtensionName,
                ["extensionPublisher"] = sourceFile.ExtensionPublisher,
                ["extensionVersion"] = sourceFile.ExtensionVersion
            }
        });

        // BELONGS_TO: every object is linked to its own package
        if (!string.IsNullOrEmpty(sourceFile.ExtensionId))
            edges.Add(Edge(nodeId, AppPackageNodeId(sourceFile.ExtensionId), "BELONGS_TO"));

        // Structural edges
        if (alObj is TableObject table)
            BuildTableExtras(table, nodeId, sourceFile, nodes, edges);
        else if (alObj is TableExtensionObject tableExt)
        {
            // A table extension gets an EXTENDS edge to its base table, resolved by name, and its
            // own fields are hung under the extension node rather than the base table.
            BuildExtensionEdge(nodeId, AlObjectKind.Table, tableExt.ExtendsTable, edges);
            BuildTableExtExtras(tableExt, nodeId, sourceFile, nodes, edges);
        }
        else if (alObj is PageObject page && page.SourceTable is not null)
            BuildUsesTableEdge(nodeId, page.SourceTable, edges);
        else if (alObj is PageExtensionObject pageExt)
            BuildExtensionEdge(nodeId, AlObjectKind.Page, pageExt.ExtendsPage, edges);
        else if (alObj is CodeunitObject codeunit)
            BuildCodeunitExtras(codeunit, nodeId, edges);
        else if (alObj is ReportObject report && report.SourceTable is not null)
            BuildUsesTableEdge(nodeId, report.SourceTable, edges);
        else if (alObj is EnumExtensionObject enumExt)
            BuildExtensionEdge(nodeId, AlObjectKind.Enum, enumExt.ExtendsEnum, edges);
        else if (alObj is ReportExtensionObject reportExt)
            BuildExtensionEdge(nodeId, AlObjectKind.Report, reportExt.ExtendsReport, edges);

        // Procedures
        foreach (var proc in alObj.Procedures)
            BuildProcedure(proc, alObj, nodeId, sourceFile, nodes, edges);

        // Triggers
        foreach (var trig in alObj.Triggers)
            BuildTrigger(trig, alObj, nodeId, sourceFile, nodes, edges);
    }

    private void BuildTableExtras(
        TableObject table,
        string tableNodeId,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // Each field gets a node plus a HAS_FIELD edge from the table node.
        foreach (var field in table.Fields)
            AddFieldNode(field, tableNodeId, table, sourceFile, nodes, edges);
    }

    private void BuildTableExtExtras(
        TableExtensionObject ext,
        string extNodeId,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // Fields of a table extension are attached to the extension's node id and carry the
        // extension's source file details.
        foreach (var field in ext.Fields)
            AddFieldNode(field, extNodeId, ext, sourceFile, nodes, edges);
    }

    private void AddFieldNode(
        AlField field,
        string parentNodeId,
        AlObject parentObj,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // For example, "Table:18:Customer" and field "Name" give "Table:18:Customer:F:Name".
        // BuildFieldAccessEdges builds the same string to aim READS/MODIFIES edges here.
        var fieldNodeId = parentNodeId + ":F:" + field.Name;
        // Only plain tables carry primary key lists, so extension fields always get false.
        // Matching key names ignores case.
        var isPk = parentObj is TableObject t && t.PrimaryKeyFields.Any(pk =>
            string.Equals(pk, field.Name, StringComparison.OrdinalIgnoreCase));

        nodes.Add(new GraphNode
        {
            Label = "Field",
            NodeId = fieldNodeId,
            Properties = new Dictionary<string, object?>
            {
                ["fieldId"] = field.Id,
                ["name"] = field.Name,
                ["dataType"] = field.DataType.TypeName,
                ["subType"] = field.DataType.SubTypeName,
                ["fieldLength"] = field.DataType.Parameter,
                ["isPrimaryKey"] = isPk,
                ["filePath"] = sourceFile.FilePath,
                ["startLine"] = field.StartLine,
                ["endLine"] = field.EndLine,
                ["isExternal"] = sourceFile.IsExternal,
                ["extensionId"] = sourceFile.ExtensionId
            }
        });

        // The edge runs from the owner passed in, which is the table or the table extension node.
        edges.Add(Edge(parentNodeId, fieldNodeId, "HAS_FIELD"));

        // Field-level triggers
        foreach (var trig in field.Triggers)
            BuildFieldTrigger(trig, field.Name, parentObj, parentNodeId, sourceFile, nodes, edges);
    }

    private void BuildFieldTrigger(
        AlTrigger trig,
        string fieldName,
        AlObject parentObj,
        string tableNodeId,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // The trigger id nests under the field id. For example, an OnValidate on Name gives
        // "Table:18:Customer:F:Name:T:OnValidate".
        var trigNodeId = $"{tableNodeId}:F:{fieldName}:T:{trig.Name}";
        nodes.Add(new GraphNode
        {
            Label = "Trigger",
            NodeId = trigNodeId,
            Properties = new Dictionary<string, object?>
            {
                ["name"] = trig.Name,
                ["fieldName"] = fieldName,
                ["filePath"] = sourceFile.FilePath,
                ["startLine"] = trig.StartLine,
                ["endLine"] = trig.EndLine,
                ["isExternal"] = sourceFile.IsExternal,
                ["extensionId"] = sourceFile.ExtensionId
            }
        });

        // HAS_TRIGGER runs from the table or extension node, not from the field node; the field is
        // recorded only in the fieldName property and the id.
        edges.Add(Edge(tableNodeId, trigNodeId, "HAS_TRIGGER"));
        BuildVariableUsageEdges(trig.Variables, trigNodeId, edges);
        // The table node id is passed as the parent, so unqualified calls inside a field trigger
        // resolve against procedures of the owning object.
        BuildCallEdges(trig.Calls, trig.Variables, parentObj, tableNodeId, trigNodeId, edges);
        BuildFieldAccessEdges(trig.FieldAccesses, trig.Variables, parentObj, trigNodeId, edges);
    }

    private void BuildCodeunitExtras(
        CodeunitObject codeunit,
        string cuNodeId,
        List<GraphEdge> edges)
    {
        // Global codeunit variables produce USES_* edges from the codeunit node itself.
        // BuildCallEdges also reads them for codeunit members.
        BuildVariableUsageEdges(codeunit.Variables, cuNodeId, edges);
    }

    private void BuildProcedure(
        AlProcedure proc,
        AlObject parentObj,
        string parentNodeId,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // The id is the parent id plus ":P:" and the name, so two procedures with the same name in
        // one object produce nodes with the same id.
        var procNodeId = parentNodeId + ":P:" + proc.Name;
        var procNode = new GraphNode
        {
            Label = "Procedure",
            NodeId = procNodeId,
            Properties = new Dictionary<string, object?>
            {
                ["name"] = proc.Name,
                ["isLocal"] = proc.IsLocal,
                ["isEventPublisher"] = proc.IsEventPublisher,
                ["filePath"] = sourceFile.FilePath,
                ["startLine"] = proc.StartLine,
                ["endLine"] = proc.EndLine,
                ["isExternal"] = sourceFile.IsExternal,
                ["extensionId"] = sourceFile.ExtensionId
            }
        };

        // Subscriber keys are added only when a subscriber attribute exists; for other procedures
        // the keys are absent rather than false.
        if (proc.EventSubscriber != null)
        {
            procNode.Properties["isEventSubscriber"] = true;
            procNode.Properties["subscribesToObjectType"] = proc.EventSubscriber.ObjectType;
            procNode.Properties["subscribesToObject"] = proc.EventSubscriber.ObjectName;
            procNode.Properties["subscribesToEvent"] = proc.EventSubscriber.EventName;
        }

        nodes.Add(procNode);
        edges.Add(Edge(parentNodeId, procNodeId, "HAS_PROCEDURE"));

        // A publisher procedure gets two edges from its parent: the HAS_PROCEDURE above and this
        // PUBLISHES edge.
        if (proc.IsEventPublisher)
            edges.Add(Edge(parentNodeId, procNodeId, "PUBLISHES"));

        if (proc.EventSubscriber != null)
        {
            // Both halves must resolve. The target id is built with the same ":P:" format as
            // procedure nodes, and the subscriber's start line is recorded on the edge.
            var (targetObj, targetProc) = _resolver.ResolveEventSubscriber(proc.EventSubscriber);
            if (targetProc is not null && targetObj is not null)
            {
                var targetProcNodeId = ObjectNodeId(targetObj) + ":P:" + targetProc.Name;
                edges.Add(new GraphEdge
                {
                    FromNodeId = procNodeId,
                    ToNodeId = targetProcNodeId,
                    Type = "SUBSCRIBES_TO",
                    Properties = new Dictionary<string, object?> { ["line"] = proc.StartLine }
                });
            }
        }

        BuildVariableUsageEdges(proc.Variables, procNodeId, edges);
        BuildCallEdges(proc.Calls, proc.Variables, parentObj, parentNodeId, procNodeId, edges);
        BuildFieldAccessEdges(proc.FieldAccesses, proc.Variables, parentObj, procNodeId, edges);
    }

    private void BuildTrigger(
        AlTrigger trig,
        AlObject parentObj,
        string parentNodeId,
        AlSourceFile sourceFile,
        List<GraphNode> nodes,
        List<GraphEdge> edges)
    {
        // Object-level trigger ids use ":T:" directly under the object id, unlike field triggers,
        // which nest under the field.
        var trigNodeId = parentNodeId + ":T:" + trig.Name;
        nodes.Add(new GraphNode
        {
            Label = "Trigger",
            NodeId = trigNodeId,
            Properties = new Dictionary<string, object?>
            {
                ["name"] = trig.Name,
                ["filePath"] = sourceFile.FilePath,
                ["startLine"] = trig.StartLine,
                ["endLine"] = trig.EndLine,
                ["isExternal"] = sourceFile.IsExternal,
                ["extensionId"] = sourceFile.ExtensionId
            }
        });

        edges.Add(Edge(parentNodeId, trigNodeId, "HAS_TRIGGER"));
        BuildVariableUsageEdges(trig.Variables, trigNodeId, edges);
        BuildCallEdges(trig.Calls, trig.Variables, parentObj, parentNodeId, trigNodeId, edges);
        BuildFieldAccessEdges(trig.FieldAccesses, trig.Variables, parentObj, trigNodeId, edges);
    }

    private void BuildVariableUsageEdges(
        IEnumerable<AlVariable> variables,
        string fromNodeId,
        List<GraphEdge> edges)
    {
        foreach (var variable in variables)
        {
            // Types the resolver cannot map to an object produce no edge.
            var target = _resolver.ResolveTypeRef(variable.DataType);
            if (target is null) continue;

            var targetNodeId = ObjectNodeId(target);
            // The edge type comes from the declared type name, ignoring case. Any other type name
            // that still resolves to an object is labelled USES_TABLE.
            var edgeType = variable.DataType.TypeName.ToUpperInvariant() switch
            {
                "RECORD" => "USES_TABLE",
                "CODEUNIT" => "USES_CODEUNIT",
                "PAGE" => "USES_PAGE",
                _ => "USES_TABLE"
            };

            edges.Add(new GraphEdge
            {
                FromNodeId = fromNodeId,
                ToNodeId = targetNodeId,
                Type = edgeType,
                Properties = new Dictionary<string, object?> { ["variableName"] = variable.Name }
            });
        }
    }

    /// <summary>
    /// Resolves each call either to a procedure in the same object or, through the receiver
    /// variable's type, to a procedure or object elsewhere. Calls that cannot be resolved are
    /// dropped silently.
    /// </summary>
    private void BuildCallEdges(
        IEnumerable<AlCallStatement> calls,
        IEnumerable<AlVariable> localVars,
        AlObject parentObj,
        string parentNodeId,
        string callerNodeId,
        List<GraphEdge> edges)
    {
        // Build variable-to-object map from local + object-level vars
        var varLookup = new Dictionary<string, AlObject?>(StringComparer.OrdinalIgnoreCase);
        // The indexer lets a later local with the same name overwrite an earlier one. Codeunit
        // globals below use TryAdd, so locals shadow globals of the same name.
        foreach (var v in localVars)
            varLookup[v.Name] = _resolver.ResolveTypeRef(v.DataType);

        // Only codeunits contribute object-level variables; globals declared in tables, pages or
        // reports are not consulted here.
        if (parentObj is CodeunitObject cu)
        {
            foreach (var v in cu.Variables)
                varLookup.TryAdd(v.Name, _resolver.ResolveTypeRef(v.DataType));
        }

        // Inject Rec/xRec from triggers implicit record
        InjectImplicitRecordVars(parentObj, varLookup);

        foreach (var call in calls)
        {
            // An unqualified call matches the first procedure of the parent object with that name,
            // ignoring case. Names that match no procedure add no edge.
            if (call.Receiver is null)
            {
                // Local call within same object
                var proc = parentObj.Procedures.FirstOrDefault(p =>
                    p.Name.Equals(call.MethodName, StringComparison.OrdinalIgnoreCase));
                if (proc is not null)
                {
                    edges.Add(new GraphEdge
                    {
                        FromNodeId = callerNodeId,
                        ToNodeId = parentNodeId + ":P:" + proc.Name,
                        Type = "CALLS",
                        Properties = new Dictionary<string, object?> { ["line"] = call.Line }
                    });
                }
            }
            else
            {
                // Cross-object call through variable
                if (varLookup.TryGetValue(call.Receiver, out var targetObj) && targetObj is not null)
                {
                    // Only reached when the receiver is a known variable whose type resolved.
                    // Unknown receivers and unresolved types are skipped.
                    var targetNodeId = ObjectNodeId(targetObj);
                    var proc = targetObj.Procedures.FirstOrDefault(p =>
                        p.Name.Equals(call.MethodName, StringComparison.OrdinalIgnoreCase));

                    // A matched procedure gets a CALLS edge aimed at the target object's procedure
                    // id, in the same format BuildProcedure uses.
                    if (proc is not null)
                    {
                        edges.Add(new GraphEdge
                        {
                            FromNodeId = callerNodeId,
                            ToNodeId = targetNodeId + ":P:" + proc.Name,
                            Type = "CALLS",
                            Properties = new Dictionary<string, object?> { ["line"] = call.Line }
                        });
                    }
                    else
                    {
                        // Method call on a known object – create a cross-object USES_CODEUNIT or USES_TABLE link
                        var edgeType = targetObj.Kind switch
                        {
                            AlObjectKind.Table or AlObjectKind.TableExtension => "USES_TABLE",
                            AlObjectKind.Codeunit => "USES_CODEUNIT",
                            AlObjectKind.Page or AlObjectKind.PageExtension => "USES_PAGE",
                            _ => "CALLS"
                        };
                        // This edge aims at the object node and keeps the method name. For
                        // example, Cust.Get() with Cust of type Record Customer, where Customer
                        // declares no Get procedure, gives a USES_TABLE edge to
                        // "Table:18:Customer" with method "Get".
                        edges.Add(new GraphEdge
                        {
                            FromNodeId = callerNodeId,
                            ToNodeId = targetNodeId,
                            Type = edgeType,
                            Properties = new Dictionary<string, object?>
                            {
                                ["line"] = call.Line,
                                ["method"] = call.MethodName
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds READS or MODIFIES edges from a procedure or trigger to field nodes. It uses the same
    /// receiver map as BuildCallEdges, including implicit Rec/xRec.
    /// </summary>
    private void BuildFieldAccessEdges(
        IEnumerable<AlFieldAccess> fieldAccesses,
        IEnumerable<AlVariable> localVars,
        AlObject parentObj,
        string callerNodeId,
        List<GraphEdge> edges)
    {
        // Variable-to-object map (same pattern as BuildCallEdges)
        var varLookup = new Dictionary<string, AlObject?>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in localVars)
            varLookup[v.Name] = _resolver.ResolveTypeRef(v.DataType);

        if (parentObj is CodeunitObject cu)
        {
            foreach (var v in cu.Variables)
                varLookup.TryAdd(v.Name, _resolver.ResolveTypeRef(v.DataType));
        }

        // Inject Rec/xRec from triggers implicit record
        InjectImplicitRecordVars(parentObj, varLookup);

        // Dedup: (callerNodeId|fieldNodeId|READS) or (callerNodeId|fieldNodeId|MODIFIES)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The dedup key ignores case and keeps only the first line seen for each caller, field and
        // direction. A field that is both read and written gets one READS and one MODIFIES edge.
        foreach (var access in fieldAccesses)
        {
            // An access whose receiver is not a known variable, or whose type did not resolve,
            // produces nothing.
            if (!varLookup.TryGetValue(access.Receiver, out var targetObj) || targetObj is null)
                continue;

            // Only table and table extension targets have field nodes, so accesses on other object
            // kinds are ignored.
            if (targetObj.Kind != AlObjectKind.Table && targetObj.Kind != AlObjectKind.TableExtension)
                continue;

            // Uses the resolved object's id, so access through Rec on a page points at the source
            // table's field id.
            var fieldNodeId = ObjectNodeId(targetObj) + ":F:" + access.FieldName;
            var edgeType = access.IsWrite ? "MODIFIES" : "READS";
            var dedupKey = $"{callerNodeId}|{fieldNodeId}|{edgeType}";

            if (!seen.Add(dedupKey))
                continue;

            edges.Add(new GraphEdge
            {
                FromNodeId = callerNodeId,
                ToNodeId = fieldNodeId,
                Type = edgeType,
                Properties = new Dictionary<string, object?> { ["line"] = access.Line }
            });
        }
    }

    /// <summary>
    /// Maps Rec and xRec to the record the code implicitly works on. A table uses itself; a table
    /// extension, page or report uses the table resolved by name. Every other kind gets nothing.
    /// </summary>
    private void InjectImplicitRecordVars(AlObject parentObj, Dictionary<string, AlObject?> varLookup)
    {
        var implicitObj = parentObj switch
        {
            TableObject table => table,
            TableExtensionObject ext when !string.IsNullOrEmpty(ext.ExtendsTable) =>
                _resolver.ResolveByName(AlObjectKind.Table, ext.ExtendsTable),
            PageObject page when page.SourceTable is not null =>
                _resolver.ResolveByName(AlObjectKind.Table, page.SourceTable),
            ReportObject report when report.SourceTable is not null =>
                _resolver.ResolveByName(AlObjectKind.Table, report.SourceTable),
            _ => null
        };

        // An unresolved base table or source table leaves the map unchanged, so Rec-based calls
        // and accesses then produce no edges.
        if (implicitObj is null) return;
        // Only inject if not already defined (explicit local/object var takes precedence)
        varLookup.TryAdd("Rec", implicitObj);
        // Both names point at the same object because old and current record values share one
        // table.
        varLookup.TryAdd("xRec", implicitObj);
    }

    /// <summary>
    /// Adds EXTENDS only when the base name is present and resolves. Otherwise the extension stays
    /// linked only through BELONGS_TO and its children.
    /// </summary>
    private void BuildExtensionEdge(string fromId, AlObjectKind targetKind, string? targetName, List<GraphEdge> edges)
    {
        if (string.IsNullOrEmpty(targetName)) return;
        var target = _resolver.ResolveByName(targetKind, targetName);
        if (target is null) return;

        edges.Add(Edge(fromId, ObjectNodeId(target), "EXTENDS"));
    }

    /// <summary>
    /// Callers pass only non-null source table names. An unresolved name adds nothing.
    /// </summary>
    private void BuildUsesTableEdge(string fromId, string tableName, List<GraphEdge> edges)
    {
        var table = _resolver.ResolveByName(AlObjectKind.Table, tableName);
        if (table is null) return;
        edges.Add(Edge(fromId, ObjectNodeId(table), "USES_TABLE"));
    }

    /// <summary>
    /// Shorthand for structural edges that carry no line or variable data; Properties is left unset
    /// here.
    /// </summary>
    private static GraphEdge Edge(string from, string to, string type) =>
        new() { FromNodeId = from, ToNodeId = to, Type = type };

    /// <summary>
    /// Every cross-object edge builds its target with this helper, so changing the format changes
    /// every edge target together.
    /// </summary>
    private static string ObjectNodeId(AlObject obj) =>
        $"{obj.Kind}:{obj.ObjectId}:{obj.Name}";

    /// <summary>
    /// For example, an extension id "abc" gives "AppPackage:abc". BuildObject uses the same helper
    /// for BELONGS_TO targets.
    /// </summary>
    private static string AppPackageNodeId(string extensionId) =>
        "AppPackage:" + extensionId;

    /// <summary>
    /// Kinds not listed get the label "Unknown". Node ids still use the enum name from
    /// ObjectNodeId.
    /// </summary>
    private static string ObjectLabel(AlObjectKind kind) => kind switch
    {
        AlObjectKind.Table => "Table",
        AlObjectKind.TableExtension => "TableExtension",
        AlObjectKind.Page => "Page",
        AlObjectKind.PageExtension => "PageExtension",
        AlObjectKind.Codeunit => "Codeunit",
        AlObjectKind.Report => "Report",
        AlObjectKind.Query => "Query",
        AlObjectKind.Enum => "Enum",
        AlObjectKind.EnumExtension => "EnumExtension",
        AlObjectKind.Interface => "Interface",
        AlObjectKind.ReportExtension => "ReportExtension",
        _ => "Unknown"
    };
}

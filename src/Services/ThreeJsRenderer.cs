/*
 * Turns a graph into a self-contained HTML page that draws it in 3D with three.js and can enter
 * WebXR VR. RenderToHtml first gets vertex positions from GraphLayoutService3D. It then gets
 * Louvain communities and betweenness centrality from GraphAnalyzer and counts degrees itself.
 * GenerateHtml serializes per-vertex data, per-edge data and the display options to JSON, and
 * splices them into one page together with a fixed stylesheet and a fixed browser script.
 * RenderToFile wraps RenderToHtml and writes that page to disk. Render3DOptions feeds both the C#
 * layout step and the browser script, and Render3DResult carries the page and a few counts back.
 */
using System.Text;
using System.Text.Json;
using IgraphMcp.Models;

namespace IgraphMcp.Services;

/// <summary>
/// Renders graphs to Three.js HTML for 3D VR visualization
/// </summary>
public class ThreeJsRenderer
{
    /// <summary>
    /// Supplies the 3D position of every vertex; GenerateHtml looks up each vertex id in the
    /// returned Positions.
    /// </summary>
    private readonly GraphLayoutService3D _layoutService;
    /// <summary>
    /// Supplies the community assignment and betweenness values that the browser script uses for
    /// coloring and sizing.
    /// </summary>
    private readonly GraphAnalyzer _analyzer;

    /// <summary>
    /// Both services are kept for the renderer's lifetime and are called again on every render.
    /// </summary>
    public ThreeJsRenderer(GraphLayoutService3D layoutService, GraphAnalyzer analyzer)
    {
        _layoutService = layoutService;
        _analyzer = analyzer;
    }

    /// <summary>
    /// Render a graph to interactive HTML with Three.js
    /// </summary>
    public Render3DResult RenderToHtml(Graph graph, Render3DOptions? options = null)
    {
        // A null options argument gets the defaults: a force3d layout at scale 15 with 500
        // iterations, community colors, degree-based sizes, labels, bloom and VR.
        options ??= new Render3DOptions();

        // Compute 3D layout
        var layout = _layoutService.ComputeLayout(graph, options.Layout, new Layout3DOptions
        {
            Scale = options.Scale,
            Iterations = options.LayoutIterations,
            Seed = options.Seed
        });

        // Get community detection
        var communities = _analyzer.Louvain(graph, 1.0)?.VertexCommunities;

        // Compute metrics for coloring
        var degrees = ComputeDegrees(graph);
        // Both analyzer results are read through ?., so a null result leaves communities or
        // centrality null, and GenerateHtml then uses community 0 and centrality 0 for every
        // vertex.
        var centrality = _analyzer.BetweennessCentrality(graph)?.Values;

        // Generate HTML
        var html = GenerateHtml(graph, layout, options, communities, degrees, centrality);

        // Layout repeats the layout name from the options. FilePath stays null here and is filled
        // in only by RenderToFile.
        return new Render3DResult
        {
            Html = html,
            Layout = options.Layout,
            VertexCount = graph.VertexCount,
            EdgeCount = graph.EdgeCount,
            EnableVR = options.EnableVR
        };
    }

    /// <summary>
    /// Render to file
    /// </summary>
    public Render3DResult RenderToFile(Graph graph, string filePath, Render3DOptions? options = null)
    {
        // The page is fully rendered before anything is written, so an exception from layout or
        // analysis leaves any existing file at filePath untouched.
        var result = RenderToHtml(graph, options);
        // File.WriteAllText replaces an existing file, and with Encoding.UTF8 it writes the UTF-8
        // byte order mark ahead of the page.
        File.WriteAllText(filePath, result.Html, Encoding.UTF8);
        // This is set only after the write returns, so a result carrying a FilePath means the page
        // reached the disk.
        result.FilePath = filePath;
        return result;
    }

    /// <summary>
    /// Counts edge endpoints per vertex id, starting every vertex at 0 so that isolated vertices
    /// still appear. In an undirected graph both ends count: edges 1–2 and 1–3 give 1:2, 2:1, 3:1.
    /// In a directed graph only the source is incremented, so the value is the out-degree. An edge
    /// whose endpoint is not in graph.Vertices makes the dictionary indexer throw
    /// KeyNotFoundException.
    /// </summary>
    private Dictionary<int, int> ComputeDegrees(Graph graph)
    {
        var degrees = new Dictionary<int, int>();
        foreach (var v in graph.Vertices)
            degrees[v.Id] = 0;

        foreach (var edge in graph.Edges)
        {
            degrees[edge.Source]++;
            // In an undirected graph a self-loop adds 2 to its vertex, once for each end.
            if (!graph.IsDirected)
                degrees[edge.Target]++;
        }

        return degrees;
    }

    /// <summary>
    /// Builds the page as one string. Each node object carries its position, its raw metrics and
    /// those metrics divided by their maximum, so the script can size and color nodes without
    /// rescanning. Edges carry their endpoint ids and raw weight. Both lists, and the option fields
    /// the script reads, are emitted as JavaScript constants ahead of the script from
    /// GetThreeJsCode.
    /// </summary>
    private string GenerateHtml(Graph graph, Layout3DResult layout, Render3DOptions options,
        Dictionary<int, int>? communities, Dictionary<int, int> degrees, Dictionary<int, double>? centrality)
    {
        var sb = new StringBuilder();

        // Prepare node data for JavaScript
        var nodeData = new List<object>();
        // DefaultIfEmpty(0) keeps Max from throwing on a graph with no vertices; the maximum is
        // then 0 and every normalizedDegree is 0.
        var maxDegree = degrees.Values.DefaultIfEmpty(0).Max();
        // A null centrality map gives a divisor of 1 and an empty map gives 0. Both paths end with
        // normalizedCentrality 0, because cent is also 0 in those cases.
        var maxCentrality = centrality?.Values.DefaultIfEmpty(0).Max() ?? 1;

        foreach (var v in graph.Vertices)
        {
            // Expects layout.Positions to hold an entry for every vertex; its x, y and z become
            // the node's coordinates in the scene.
            var pos = layout.Positions[v.Id];
            // degrees was seeded from graph.Vertices, so this lookup finds every vertex id.
            var degree = degrees[v.Id];
            // Vertices missing from the community map fall into community 0, as does every vertex
            // when the map is null.
            var community = communities?.GetValueOrDefault(v.Id, 0) ?? 0;
            var cent = centrality?.GetValueOrDefault(v.Id, 0) ?? 0;

            // Anonymous objects serialize with exactly these property names, which the script
            // reads as node.x, node.normalizedDegree and so on. A vertex with no label is shown as
            // V plus its id, for example V7. Degree 3 with maxDegree 6 normalizes to 0.5, which
            // the script turns into a sphere radius of 0.3 + 0.5 × 0.7 = 0.65.
            nodeData.Add(new
            {
                id = v.Id,
                label = string.IsNullOrEmpty(v.Label) ? $"V{v.Id}" : v.Label,
                x = pos.x,
                y = pos.y,
                z = pos.z,
                degree = degree,
                community = community,
                centrality = cent,
                normalizedDegree = maxDegree > 0 ? (double)degree / maxDegree : 0,
                normalizedCentrality = maxCentrality > 0 ? cent / maxCentrality : 0
            });
        }

        // Weights are passed unscaled. The script divides each by the largest weight (at least 1)
        // to set the line's opacity.
        var edgeData = graph.Edges.Select(e => new
        {
            source = e.Source,
            target = e.Target,
            weight = e.Weight
        }).ToList();

        // With default serializer options the anonymous property names are written unchanged, so
        // the script finds graphData.nodes and graphData.edges under the same names.
        var graphJson = JsonSerializer.Serialize(new
        {
            nodes = nodeData,
            edges = edgeData,
            directed = graph.IsDirected,
            weighted = graph.IsWeighted
        });

        // Only these option fields reach the browser; Layout, Scale, LayoutIterations and Seed are
        // consumed in C# by the layout step. The color strings are handed to THREE.Color, which
        // parses CSS color strings such as #0a0a0a.
        var optionsJson = JsonSerializer.Serialize(new
        {
            backgroundColor = options.BackgroundColor,
            nodeColor = options.NodeColor,
            edgeColor = options.EdgeColor,
            colorBy = options.ColorBy,
            sizeBy = options.SizeBy,
            nodeScale = options.NodeScale,
            edgeWidth = options.EdgeWidth,
            enableVR = options.EnableVR,
            enableBloom = options.EnableBloom,
            showLabels = options.ShowLabels,
            labelSize = options.LabelSize
        });

        // Generate the HTML
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("    <meta charset=\"UTF-8\">");
        sb.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // The graph name is HTML-encoded here and in the heading; a null name falls back to 3D
        // Graph.
        sb.AppendLine($"    <title>{EscapeHtml(graph.Name ?? "3D Graph")} - MCP Igraph VR</title>");
        sb.AppendLine("    <style>");
        sb.AppendLine(GetCssStyles());
        sb.AppendLine("    </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        // The script appends both the WebGL canvas and the CSS2D label layer to this element, and
        // the label layer is stacked over the canvas with pointer events off so that orbit
        // dragging reaches the canvas.
        sb.AppendLine("    <div id=\"container\"></div>");
        sb.AppendLine("    <div id=\"info-panel\">");
        sb.AppendLine($"        <h2>{EscapeHtml(graph.Name ?? "3D Graph")}</h2>");
        sb.AppendLine($"        <p>Vertices: {graph.VertexCount} | Edges: {graph.EdgeCount}</p>");
        // On hover, the script replaces this paragraph with the node's label, degree, community
        // and centrality to four decimals. It inserts the label as text content, so markup in a
        // label shows literally. The default text comes back when the pointer leaves the node.
        sb.AppendLine("        <p id=\"hover-info\">Hover over a node for details</p>");
        sb.AppendLine("    </div>");
        sb.AppendLine("    <div id=\"controls\">");
        // Starts hidden. If enableVR is set and navigator.xr reports immersive-vr support, the
        // script shows this button and forwards its clicks to the button made by three.js
        // VRButton. It also adds both XR controllers with grip models and 5-unit pointer rays. A
        // trigger press casts a ray along the controller's −Z axis and logs the first node hit to
        // the console.
        sb.AppendLine("        <button id=\"vr-button\" style=\"display:none;\">🥽 Enter VR</button>");
        // Puts the camera back at (0, 0, 30) and then calls OrbitControls.reset, which restores
        // the state the controls saved when they were created.
        sb.AppendLine("        <button id=\"reset-camera\">🎯 Reset View</button>");
        // Flips visibility of every per-node label together. When ShowLabels was false, no label
        // objects were created, so there is nothing to show.
        sb.AppendLine("        <button id=\"toggle-labels\">🏷️ Labels</button>");
        // Hides or shows the whole edge group in one step, leaving the node spheres untouched.
        sb.AppendLine("        <button id=\"toggle-edges\">📏 Edges</button>");
        // The script renders one frame immediately before reading the canvas into a PNG download.
        // The WebGL renderer is created without preserveDrawingBuffer, so the last frame's pixels
        // may already be cleared.
        sb.AppendLine("        <button id=\"screenshot\">📸 Screenshot</button>");
        sb.AppendLine("    </div>");
        sb.AppendLine("    <div id=\"vr-instructions\" style=\"display:none;\">");
        sb.AppendLine("        <h3>🥽 VR Mode Active</h3>");
        sb.AppendLine("        <p>Use controllers to navigate</p>");
        sb.AppendLine("        <p>Point at nodes to see details</p>");
        sb.AppendLine("    </div>");
        sb.AppendLine();
        sb.AppendLine("    <!-- Import maps for ES modules -->");
        // The import map lets the module script import 'three' and 'three/addons/…' by bare name,
        // and both entries point to the same three.js release so that core and addons match.
        sb.AppendLine("    <script type=\"importmap\">");
        sb.AppendLine("    {");
        sb.AppendLine("        \"imports\": {");
        sb.AppendLine("            \"three\": \"https://cdn.jsdelivr.net/npm/three@0.160.0/build/three.module.js\",");
        sb.AppendLine("            \"three/addons/\": \"https://cdn.jsdelivr.net/npm/three@0.160.0/examples/jsm/\"");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("    </script>");
        sb.AppendLine();
        // Module scripts run only after the document is parsed, so the injected code's
        // getElementById calls find the panel and buttons declared above.
        sb.AppendLine("    <script type=\"module\">");
        // graphData and renderOptions must be declared before the injected code, which reads both
        // as constants of this same module scope.
        sb.AppendLine($"        const graphData = {graphJson};");
        sb.AppendLine($"        const renderOptions = {optionsJson};");
        sb.AppendLine();
        // The injected script draws each edge as a straight line between its stored node
        // coordinates. Opacity is 0.3 + 0.5 × weight / maxWeight, so weight 2 out of a maximum of
        // 4 gives 0.55, and a missing or zero weight counts as 1. Each frame the script ray-casts
        // the mouse against the spheres, enlarges the hovered one 1.3× with a stronger glow, and
        // bobs the nodes slightly on y. It renders through bloom only outside an XR session.
        sb.AppendLine(GetThreeJsCode());
        sb.AppendLine("    </script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Fixed stylesheet: a full-viewport container, a fixed info panel at the top left, a centered
    /// button bar along the bottom and a centered VR notice. Node labels are styled inline by the
    /// script rather than here.
    /// </summary>
    private string GetCssStyles() => @"
        * {
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }
        
        body {
            font-family: 'Segoe UI', system-ui, sans-serif;
            overflow: hidden;
            background: #0a0a0a;
            color: #fff;
        }
        
        #container {
            width: 100vw;
            height: 100vh;
        }
        
        #info-panel {
            position: fixed;
            top: 20px;
            left: 20px;
            background: rgba(0, 0, 0, 0.8);
            backdrop-filter: blur(10px);
            padding: 20px;
            border-radius: 12px;
            border: 1px solid rgba(255, 255, 255, 0.1);
            max-width: 300px;
            z-index: 100;
        }
        
        #info-panel h2 {
            font-size: 1.2rem;
            margin-bottom: 8px;
            color: #00ff88;
        }
        
        #info-panel p {
            font-size: 0.85rem;
            color: #aaa;
            margin-bottom: 4px;
        }
        
        #hover-info {
            margin-top: 12px;
            padding-top: 12px;
            border-top: 1px solid rgba(255, 255, 255, 0.1);
            min-height: 60px;
        }
        
        #controls {
            position: fixed;
            bottom: 20px;
            left: 50%;
            transform: translateX(-50%);
            display: flex;
            gap: 10px;
            z-index: 100;
        }
        
        #controls button {
            background: rgba(0, 0, 0, 0.8);
            backdrop-filter: blur(10px);
            color: #fff;
            border: 1px solid rgba(255, 255, 255, 0.2);
            padding: 12px 20px;
            border-radius: 8px;
            cursor: pointer;
            font-size: 0.9rem;
            transition: all 0.2s;
        }
        
        #controls button:hover {
            background: rgba(0, 255, 136, 0.2);
            border-color: #00ff88;
        }
        
        #vr-button {
            background: linear-gradient(135deg, #6366f1, #8b5cf6) !important;
            border: none !important;
            font-weight: bold;
        }
        
        #vr-button:hover {
            transform: scale(1.05);
        }
        
        #vr-instructions {
            position: fixed;
            top: 50%;
            left: 50%;
            transform: translate(-50%, -50%);
            background: rgba(0, 0, 0, 0.95);
            padding: 40px;
            border-radius: 20px;
            text-align: center;
            z-index: 200;
        }
        
        #vr-instructions h3 {
            font-size: 2rem;
            margin-bottom: 20px;
            color: #8b5cf6;
        }
        
        .node-tooltip {
            position: fixed;
            background: rgba(0, 0, 0, 0.9);
            color: #fff;
            padding: 10px 15px;
            border-radius: 8px;
            font-size: 0.85rem;
            pointer-events: none;
            z-index: 150;
            border: 1px solid #00ff88;
        }
        ";

    /// <summary>
    /// Browser script that runs once on load. It sets up a scene, a camera at z 30, a WebGL
    /// renderer with XR switched on by enableVR, and an optional bloom composer. Each node becomes
    /// a sphere whose radius is 0.3 + 0.7 × the normalized metric when sizing by degree or
    /// centrality, and nodeScale otherwise. Community colors come from a 15-entry palette indexed
    /// by community modulo 15, so community 17 gets entry 2. Degree and centrality colors use the
    /// HSL hue (1 − normalized) × 0.6, which runs from blue at 0 to red at the maximum.
    /// </summary>
    private string GetThreeJsCode() => @"
        import * as THREE from 'three';
        import { OrbitControls } from 'three/addons/controls/OrbitControls.js';
        import { VRButton } from 'three/addons/webxr/VRButton.js';
        import { XRControllerModelFactory } from 'three/addons/webxr/XRControllerModelFactory.js';
        import { EffectComposer } from 'three/addons/postprocessing/EffectComposer.js';
        import { RenderPass } from 'three/addons/postprocessing/RenderPass.js';
        import { UnrealBloomPass } from 'three/addons/postprocessing/UnrealBloomPass.js';
        import { CSS2DRenderer, CSS2DObject } from 'three/addons/renderers/CSS2DRenderer.js';

        // Color palettes for communities
        const communityColors = [
            0x00ff88, 0xff6b6b, 0x4ecdc4, 0xffe66d, 0x95e1d3,
            0xf38181, 0xaa96da, 0xfcbad3, 0xa8d8ea, 0xf9f7d9,
            0xc9b1ff, 0x00b894, 0xe17055, 0x74b9ff, 0xffeaa7
        ];

        // Scene setup
        const container = document.getElementById('container');
        const scene = new THREE.Scene();
        scene.background = new THREE.Color(renderOptions.backgroundColor || 0x0a0a0a);

        // Camera
        const camera = new THREE.PerspectiveCamera(75, window.innerWidth / window.innerHeight, 0.1, 1000);
        camera.position.set(0, 0, 30);

        // Renderer
        const renderer = new THREE.WebGLRenderer({ antialias: true });
        renderer.setSize(window.innerWidth, window.innerHeight);
        renderer.setPixelRatio(window.devicePixelRatio);
        renderer.xr.enabled = renderOptions.enableVR;
        container.appendChild(renderer.domElement);

        // CSS2D Renderer for labels
        const labelRenderer = new CSS2DRenderer();
        labelRenderer.setSize(window.innerWidth, window.innerHeight);
        labelRenderer.domElement.style.position = 'absolute';
        labelRenderer.domElement.style.top = '0px';
        labelRenderer.domElement.style.pointerEvents = 'none';
        container.appendChild(labelRenderer.domElement);

        // Controls
        const controls = new OrbitControls(camera, renderer.domElement);
        controls.enableDamping = true;
        controls.dampingFactor = 0.05;
        controls.minDistance = 5;
        controls.maxDistance = 200;
        controls.autoRotate = false;
        controls.autoRotateSpeed = 0.5;

        // Post-processing (bloom)
        let composer;
        if (renderOptions.enableBloom) {
            composer = new EffectComposer(renderer);
            const renderPass = new RenderPass(scene, camera);
            composer.addPass(renderPass);
            
            const bloomPass = new UnrealBloomPass(
                new THREE.Vector2(window.innerWidth, window.innerHeight),
                0.5,  // strength
                0.4,  // radius
                0.85  // threshold
            );
            composer.addPass(bloomPass);
        }

        // Lighting
        const ambientLight = new THREE.AmbientLight(0xffffff, 0.6);
        scene.add(ambientLight);

        const pointLight1 = new THREE.PointLight(0x00ff88, 1, 100);
        pointLight1.position.set(20, 20, 20);
        scene.add(pointLight1);

        const pointLight2 = new THREE.PointLight(0xff6b6b, 0.5, 100);
        pointLight2.position.set(-20, -20, 20);
        scene.add(pointLight2);

        // Node meshes
        const nodeMeshes = new Map();
        const nodeLabels = new Map();
        const nodesGroup = new THREE.Group();
        scene.add(nodesGroup);

        // Create nodes
        const maxDegree = Math.max(...graphData.nodes.map(n => n.degree), 1);

        graphData.nodes.forEach(node => {
            // Determine size
            let size = renderOptions.nodeScale || 0.5;
            if (renderOptions.sizeBy === 'degree') {
                size = 0.3 + (node.normalizedDegree * 0.7);
            } else if (renderOptions.sizeBy === 'centrality') {
                size = 0.3 + (node.normalizedCentrality * 0.7);
            }

            // Determine color
            let color;
            if (renderOptions.colorBy === 'community') {
                color = new THREE.Color(communityColors[node.community % communityColors.length]);
            } else if (renderOptions.colorBy === 'centrality') {
                // Gradient from blue to red based on centrality
                const hue = (1 - node.normalizedCentrality) * 0.6; // 0.6 = blue, 0 = red
                color = new THREE.Color().setHSL(hue, 0.8, 0.5);
            } else if (renderOptions.colorBy === 'degree') {
                const hue = (1 - node.normalizedDegree) * 0.6;
                color = new THREE.Color().setHSL(hue, 0.8, 0.5);
            } else {
                color = new THREE.Color(renderOptions.nodeColor || 0x00ff88);
            }

            // Create sphere
            const geometry = new THREE.SphereGeometry(size, 32, 32);
            const material = new THREE.MeshStandardMaterial({
                color: color,
                emissive: color,
                emissiveIntensity: 0.3,
                metalness: 0.3,
                roughness: 0.7
            });

            const mesh = new THREE.Mesh(geometry, material);
            mesh.position.set(node.x, node.y, node.z);
            mesh.userData = { node };
            nodesGroup.add(mesh);
            nodeMeshes.set(node.id, mesh);

            // Create label
            if (renderOptions.showLabels) {
                const labelDiv = document.createElement('div');
                labelDiv.className = 'node-label';
                labelDiv.textContent = node.label;
                labelDiv.style.color = '#fff';
                labelDiv.style.fontSize = (renderOptions.labelSize || 12) + 'px';
                labelDiv.style.textShadow = '0 0 5px #000, 0 0 10px #000';
                
                const label = new CSS2DObject(labelDiv);
                label.position.set(0, size + 0.5, 0);
                mesh.add(label);
                nodeLabels.set(node.id, label);
            }
        });

        // Create edges
        const edgesGroup = new THREE.Group();
        scene.add(edgesGroup);

        const maxWeight = Math.max(...graphData.edges.map(e => e.weight || 1), 1);
        const edgeColor = new THREE.Color(renderOptions.edgeColor || 0x444444);

        graphData.edges.forEach(edge => {
            const sourceNode = graphData.nodes.find(n => n.id === edge.source);
            const targetNode = graphData.nodes.find(n => n.id === edge.target);
            
            if (!sourceNode || !targetNode) return;

            const points = [
                new THREE.Vector3(sourceNode.x, sourceNode.y, sourceNode.z),
                new THREE.Vector3(targetNode.x, targetNode.y, targetNode.z)
            ];

            const geometry = new THREE.BufferGeometry().setFromPoints(points);
            
            // Edge width based on weight
            const weight = edge.weight || 1;
            const normalizedWeight = weight / maxWeight;
            
            const material = new THREE.LineBasicMaterial({
                color: edgeColor,
                opacity: 0.3 + normalizedWeight * 0.5,
                transparent: true,
                linewidth: renderOptions.edgeWidth || 1
            });

            const line = new THREE.Line(geometry, material);
            edgesGroup.add(line);
        });

        // Raycaster for hover/click
        const raycaster = new THREE.Raycaster();
        const mouse = new THREE.Vector2();
        let hoveredMesh = null;

        function onMouseMove(event) {
            mouse.x = (event.clientX / window.innerWidth) * 2 - 1;
            mouse.y = -(event.clientY / window.innerHeight) * 2 + 1;
        }

        function checkIntersections() {
            raycaster.setFromCamera(mouse, camera);
            const intersects = raycaster.intersectObjects(nodesGroup.children);

            // Reset previous hover
            if (hoveredMesh && (!intersects.length || intersects[0].object !== hoveredMesh)) {
                hoveredMesh.material.emissiveIntensity = 0.3;
                hoveredMesh.scale.set(1, 1, 1);
                hoveredMesh = null;
                document.getElementById('hover-info').innerHTML = 'Hover over a node for details';
            }

            // New hover
            if (intersects.length > 0) {
                const mesh = intersects[0].object;
                if (mesh !== hoveredMesh) {
                    hoveredMesh = mesh;
                    mesh.material.emissiveIntensity = 0.8;
                    mesh.scale.set(1.3, 1.3, 1.3);

                    const node = mesh.userData.node;
                    const labelEl = document.createElement('strong');
                    labelEl.style.color = '#00ff88';
                    labelEl.textContent = node.label;
                    document.getElementById('hover-info').replaceChildren(
                        labelEl, document.createElement('br'),
                        `Degree: ${node.degree}`, document.createElement('br'),
                        `Community: ${node.community}`, document.createElement('br'),
                        `Centrality: ${node.centrality.toFixed(4)}`
                    );
                }
            }
        }

        window.addEventListener('mousemove', onMouseMove);

        // VR Setup
        if (renderOptions.enableVR && 'xr' in navigator) {
            navigator.xr.isSessionSupported('immersive-vr').then((supported) => {
                if (supported) {
                    const vrButton = VRButton.createButton(renderer);
                    vrButton.id = 'vr-button-three';
                    document.body.appendChild(vrButton);
                    document.getElementById('vr-button').style.display = 'block';
                    
                    document.getElementById('vr-button').onclick = () => {
                        vrButton.click();
                    };

                    // VR Controllers
                    const controllerModelFactory = new XRControllerModelFactory();

                    const controller1 = renderer.xr.getController(0);
                    controller1.addEventListener('selectstart', onSelectStart);
                    scene.add(controller1);

                    const controller2 = renderer.xr.getController(1);
                    controller2.addEventListener('selectstart', onSelectStart);
                    scene.add(controller2);

                    const controllerGrip1 = renderer.xr.getControllerGrip(0);
                    controllerGrip1.add(controllerModelFactory.createControllerModel(controllerGrip1));
                    scene.add(controllerGrip1);

                    const controllerGrip2 = renderer.xr.getControllerGrip(1);
                    controllerGrip2.add(controllerModelFactory.createControllerModel(controllerGrip2));
                    scene.add(controllerGrip2);

                    // Pointer rays
                    const geometry = new THREE.BufferGeometry().setFromPoints([
                        new THREE.Vector3(0, 0, 0),
                        new THREE.Vector3(0, 0, -5)
                    ]);
                    const lineMaterial = new THREE.LineBasicMaterial({ color: 0x00ff88 });
                    
                    const line1 = new THREE.Line(geometry, lineMaterial);
                    controller1.add(line1);
                    
                    const line2 = new THREE.Line(geometry, lineMaterial);
                    controller2.add(line2);
                }
            });
        }

        function onSelectStart(event) {
            const controller = event.target;
            const tempMatrix = new THREE.Matrix4();
            tempMatrix.identity().extractRotation(controller.matrixWorld);

            raycaster.ray.origin.setFromMatrixPosition(controller.matrixWorld);
            raycaster.ray.direction.set(0, 0, -1).applyMatrix4(tempMatrix);

            const intersects = raycaster.intersectObjects(nodesGroup.children);
            if (intersects.length > 0) {
                const node = intersects[0].object.userData.node;
                console.log('VR Selected:', node);
                // Haptic feedback would go here
            }
        }

        // Controls
        document.getElementById('reset-camera').onclick = () => {
            camera.position.set(0, 0, 30);
            controls.reset();
        };

        let labelsVisible = renderOptions.showLabels;
        document.getElementById('toggle-labels').onclick = () => {
            labelsVisible = !labelsVisible;
            nodeLabels.forEach(label => {
                label.visible = labelsVisible;
            });
        };

        let edgesVisible = true;
        document.getElementById('toggle-edges').onclick = () => {
            edgesVisible = !edgesVisible;
            edgesGroup.visible = edgesVisible;
        };

        document.getElementById('screenshot').onclick = () => {
            renderer.render(scene, camera);
            const dataUrl = renderer.domElement.toDataURL('image/png');
            const link = document.createElement('a');
            link.download = 'graph-3d-screenshot.png';
            link.href = dataUrl;
            link.click();
        };

        // Animation loop
        function animate() {
            controls.update();
            checkIntersections();
            
            // Gentle node animation
            const time = Date.now() * 0.001;
            nodesGroup.children.forEach((mesh, i) => {
                mesh.position.y += Math.sin(time + i * 0.5) * 0.001;
            });
            
            if (composer && !renderer.xr.isPresenting) {
                composer.render();
            } else {
                renderer.render(scene, camera);
            }
            labelRenderer.render(scene, camera);
        }

        renderer.setAnimationLoop(animate);

        // Resize handler
        window.addEventListener('resize', () => {
            camera.aspect = window.innerWidth / window.innerHeight;
            camera.updateProjectionMatrix();
            renderer.setSize(window.innerWidth, window.innerHeight);
            labelRenderer.setSize(window.innerWidth, window.innerHeight);
            if (composer) {
                composer.setSize(window.innerWidth, window.innerHeight);
            }
        });

        console.log('🎮 MCP Igraph 3D Viewer loaded!');
        console.log('📊 Nodes:', graphData.nodes.length);
        console.log('📏 Edges:', graphData.edges.length);
        console.log('🥽 VR Enabled:', renderOptions.enableVR);
        ";

    /// <summary>
    /// A null text becomes an empty string before encoding, so characters such as &lt;, &gt; and
    /// &amp; in the graph name display as text.
    /// </summary>
    private string EscapeHtml(string text) =>
        System.Net.WebUtility.HtmlEncode(text ?? "");
}

/// <summary>
/// Result of Three.js rendering
/// </summary>
public class Render3DResult
{
    /// <summary>
    /// The complete HTML document from GenerateHtml, and the same text that RenderToFile writes.
    /// </summary>
    public string Html { get; set; } = "";
    /// <summary>
    /// Set only by RenderToFile, after the write; it stays null for results from RenderToHtml.
    /// </summary>
    public string? FilePath { get; set; }
    /// <summary>
    /// The requested layout name, copied from the options.
    /// </summary>
    public string Layout { get; set; } = "";
    /// <summary>
    /// Taken from graph.VertexCount at render time.
    /// </summary>
    public int VertexCount { get; set; }
    public int EdgeCount { get; set; }
    /// <summary>
    /// Repeats the option: it says VR code was enabled in the page, not that the viewing browser
    /// supports immersive VR.
    /// </summary>
    public bool EnableVR { get; set; }
}

/// <summary>
/// Options for Three.js 3D rendering
/// </summary>
public class Render3DOptions
{
    /// <summary>
    /// Layout name passed to GraphLayoutService3D.ComputeLayout.
    /// </summary>
    public string Layout { get; set; } = "force3d";
    /// <summary>
    /// Passed to the layout as Layout3DOptions.Scale; the viewer's camera starts 30 units from the
    /// origin and orbits between 5 and 200 units.
    /// </summary>
    public double Scale { get; set; } = 15.0;
    /// <summary>
    /// Passed to the layout as Layout3DOptions.Iterations.
    /// </summary>
    public int LayoutIterations { get; set; } = 500;
    
    /// <summary>
    /// These color strings are parsed by THREE.Color in the browser, and an empty string makes the
    /// script fall back to its own default color.
    /// </summary>
    public string BackgroundColor { get; set; } = "#0a0a0a";
    public string NodeColor { get; set; } = "#00ff88";
    public string EdgeColor { get; set; } = "#444444";
    
    /// <summary>
    /// The script matches community, centrality and degree exactly; any other value, not only none,
    /// paints every node with NodeColor.
    /// </summary>
    public string ColorBy { get; set; } = "community"; // community, centrality, degree, none
    /// <summary>
    /// degree and centrality are matched exactly; any other value gives every node the radius
    /// NodeScale.
    /// </summary>
    public string SizeBy { get; set; } = "degree"; // degree, centrality, uniform
    /// <summary>
    /// Sphere radius for uniform sizing; the script's || fallback turns 0 into 0.5.
    /// </summary>
    public double NodeScale { get; set; } = 0.5;
    /// <summary>
    /// Used as the edge line material's linewidth; the script turns 0 into 1.
    /// </summary>
    public double EdgeWidth { get; set; } = 1.0;
    
    /// <summary>
    /// When false, no label objects are created, and the labels button starts from the hidden
    /// state.
    /// </summary>
    public bool ShowLabels { get; set; } = true;
    /// <summary>
    /// Label font size in pixels; the script turns 0 into 12.
    /// </summary>
    public int LabelSize { get; set; } = 12;
    
    /// <summary>
    /// Enables renderer.xr and the WebXR support check; the VR button still appears only when the
    /// browser reports immersive-vr support.
    /// </summary>
    public bool EnableVR { get; set; } = true;
    /// <summary>
    /// Sends desktop frames through an UnrealBloomPass with strength 0.5, radius 0.4 and threshold
    /// 0.85; frames rendered during an XR session skip the composer.
    /// </summary>
    public bool EnableBloom { get; set; } = true;
    /// <summary>
    /// Forwarded unchanged to the layout as Layout3DOptions.Seed.
    /// </summary>
    public int? Seed { get; set; }
    public bool AutoOpen { get; set; } = false;
}

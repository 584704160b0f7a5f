/*
 * Implements an undirected weighted graph keyed by node name, with Dijkstra shortest paths and an
 * approximate Steiner tree that picks the edge values, such as report joins, connecting a set of
 * named nodes. Each connection is stored as two GraphEdge objects, one in each endpoint's Edges
 * dictionary, but only the forward one goes into Graph.Edges, so GetValues yields one value per
 * connection. GetSteinerTree chains the static helpers: Floyd–Warshall distances and next hops, a
 * complete graph over the requested nodes, Kruskal spanning tree, expansion of tree edges into
 * real paths, a second spanning tree, then trimming of unrequested leaves. The searches keep
 * scratch state on the nodes (DistanceFromStart, PreviousNode, Parent, Rank), so two searches must
 * not run on one graph at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.Api.Data
{
    public class Graph<T>
    {
        /// <summary>
        /// Keys are unique because AddNode uses Dictionary.Add, which throws on a repeated key.
        /// </summary>
        public Dictionary<string, GraphNode<T>> Nodes;
        /// <summary>
        /// Holds only the forward edge of each connection; the reverse edge exists only in the
        /// target node's Edges dictionary.
        /// </summary>
        public List<GraphEdge<T>> Edges;
        /// <summary>
        /// Insertion order of node keys. A key's position here is its row and column in the
        /// matrices built by GetCompleteDistanceGraph and read by GetPathFromMatrix, so removing a
        /// node shifts every later index.
        /// </summary>
        public List<string> NodeOrderList;

        public Graph()
        {
            Nodes = new Dictionary<string, GraphNode<T>>();
            NodeOrderList = new List<string>();
            Edges = new List<GraphEdge<T>>();
        }

        public GraphNode<T> AddNode(string key)
        {
            GraphNode<T> newNode = new GraphNode<T>(key);
            Nodes.Add(key, newNode);
            NodeOrderList.Add(key);
            return newNode;
        }

        public List<T> GetValues()
        {
            List<T> retVal = new List<T>();
            foreach (GraphEdge<T> ge in Edges)
            {
                retVal.Add(ge.Value);
            }
            return retVal;
        }

        /// <summary>
        /// Rejects costs below 1 and silently ignores a pair that is already connected in either
        /// order, since every connection leaves an edge on both ends. Otherwise it creates the
        /// forward edge, recorded in Edges, and a reverse edge with the same value and cost, so the
        /// connection can be walked from either end.
        /// </summary>
        public void AddEdge(GraphNode<T> fromNode, GraphNode<T> toNode, T value, int cost)
        {
            if (cost < 1)
            {
                throw new ArgumentException("cost must be greater than zero", "cost");
            }
            if (fromNode.FindEdge(toNode.Key) != null)
            {
                return;
            }
            GraphEdge<T> newEdge = fromNode.AddEdge(toNode, value, cost);
            Edges.Add(newEdge);
            toNode.AddEdge(fromNode, value, cost);
        }

        public GraphNode<T> FindNode(string entityName)
        {
            GraphNode<T> findNode;
            Nodes.TryGetValue(entityName, out findNode);
            return findNode;
        }

        /// <summary>
        /// Uses the node's position in NodeOrderList; ElementAt throws when the index is out of
        /// range.
        /// </summary>
        public GraphNode<T> FindNodeByOrderIndex(int index)
        {
            GraphNode<T> findNode;
            Nodes.TryGetValue(NodeOrderList.ElementAt(index), out findNode);
            return findNode;
        }

        /// <summary>
        /// Returns null when the source node or its edge to toKey is missing; works in either
        /// direction because each connection has an edge on both endpoints.
        /// </summary>
        public GraphEdge<T> FindGraphEdge(string fromKey, string toKey)
        {
            GraphNode<T> fromNode = FindNode(fromKey);
            if (fromNode == null)
            {
                return null;
            }
            GraphEdge<T> toEdge = fromNode.FindEdge(toKey);
            if (toEdge == null)
            {
                return null;
            }
            return toEdge;
        }

        /// <summary>
        /// Expects the connection to exist. The edge is removed from both endpoints' dictionaries,
        /// and both edge objects are removed from Edges because the caller may pass the pair in
        /// reverse; the edge held in Edges is then the one found through ToNode.
        /// </summary>
        public void DeleteEdge(string fromKey, string toKey)
        {
            GraphEdge<T> forwardEdge = FindGraphEdge(fromKey, toKey);
            forwardEdge.FromNode.Edges.Remove(toKey);
            GraphEdge<T> reverseEdge = forwardEdge.ToNode.FindEdge(fromKey);
            forwardEdge.ToNode.Edges.Remove(fromKey);
            Edges.Remove(forwardEdge);
            Edges.Remove(reverseEdge);
        }

        public void DeleteNode(string nodeKey)
        {
            GraphNode<T> node = FindNode(nodeKey);
            if (node == null)
            {
                throw new InvalidOperationException("Node does not exist");
            }
            // Walks backwards with ElementAt because each DeleteEdge call removes an entry from
            // node.Edges; a foreach would fail once the dictionary changes.
            for (int i = node.Edges.Count - 1; i >= 0; i--)
            {
                GraphEdge<T> ge = node.Edges.ElementAt(i).Value;
                DeleteEdge(node.Key, ge.ToNode.Key);
            }
            Nodes.Remove(nodeKey);
            NodeOrderList.Remove(node.Key);
        }

        /// <summary>
        /// Renders each join on the shortest path as "EntityFromName_EntityToName" so results can
        /// be compared as plain strings.
        /// </summary>
        public static List<string> GetShortestPathForTest(string fromNode, string toNode, Graph<Reports.Join> graph)
        {
            List<Reports.Join> joinPath = Graph<Reports.Join>.GetShortestPath(fromNode, toNode, graph);
            List<string> retVal = new List<string>();
            foreach (var join in joinPath)
            {
                retVal.Add(join.EntityFromName + "_" + join.EntityToName);
            }
            return retVal;
        }

        /// <summary>
        /// Same rendering as GetShortestPathForTest, applied to the Steiner tree's joins.
        /// </summary>
        public static List<string> GetSteinerTreeForTest(List<string> nodeNames, Graph<Reports.Join> graph)
        {
            List<Reports.Join> joinList = Graph<Reports.Join>.GetSteinerTree(nodeNames, graph);
            List<string> retVal = new List<string>();
            foreach (var join in joinList)
            {
                retVal.Add(join.EntityFromName + "_" + join.EntityToName);
            }
            return retVal;
        }

        /// <summary>
        /// Returns edge values along the cheapest path, ordered from fromNode, or an empty list
        /// when either key is unknown, no path exists or both keys are equal. With edges a-b cost
        /// 1, b-c cost 1 and a-c cost 5, the path from a to c is the a-b value then the b-c value,
        /// total 2, instead of the direct edge costing 5.
        /// </summary>
        public static List<T> GetShortestPath(string fromNode, string toNode, Graph<T> graph)
        {
            List<T> retVal = new List<T>();

            var pq = new MinPriorityQueue<GraphNode<T>>();
            GraphNode<T> startNode = graph.FindNode(fromNode);
            GraphNode<T> endNode = graph.FindNode(toNode);

            if (startNode == null || endNode == null)
            {
                return retVal;
            }

            // Resets the scratch fields left on every node by any earlier search.
            List<GraphNode<T>> allNodes = graph.Nodes.Values.ToList();
            foreach (GraphNode<T> node in allNodes)
            {
                if (node.Key == fromNode)
                {
                    node.DistanceFromStart = 0;
                }
                else
                {
                    node.DistanceFromStart = int.MaxValue;
                }
                node.PreviousNode = null;
            }

            pq.Enqueue(graph.Nodes[fromNode], 0);

            // A node may be queued several times as its distance improves; a later, redundant
            // dequeue does no harm because relaxation only succeeds on a strictly smaller total.
            while (!pq.Empty)
            {
                GraphNode<T> source = pq.Dequeue();
                foreach (var kvp in source.Edges)
                {
                    GraphEdge<T> neighborEdge = kvp.Value;
                    int totalDistance = source.DistanceFromStart + neighborEdge.Cost;
                    if (totalDistance < neighborEdge.ToNode.DistanceFromStart)
                    {
                        GraphNode<T> neighbor = neighborEdge.ToNode;
                        neighbor.DistanceFromStart = totalDistance;
                        neighbor.PreviousNode = source;
                        pq.Enqueue(neighbor, totalDistance);
                    }
                }
                // Stopping once the target is dequeued is enough because AddEdge only allows costs
                // of at least 1, so its distance can no longer improve.
                if (source.Key == toNode)
                {
                    break;
                }
            }

            // An end node without a predecessor is either the start itself or was never reached.
            GraphNode<T> current = endNode;
            if (endNode.PreviousNode == null)
            {
                return retVal;
            }
            // Walks back along PreviousNode, taking the edge from each node to its predecessor,
            // which carries the same value as the forward edge. Inserting at the front makes the
            // list read from start to end; values already present are not added again.
            while (current != startNode)
            {
                T joinObj = current.FindEdge(current.PreviousNode.Key).Value;
                if (!retVal.Contains(joinObj))
                {
                    retVal.Insert(0, joinObj);
                }
                current = current.PreviousNode;
            }
            return retVal;
        }

        /// <summary>
        /// Connects the nodes in nodeNames, which must not be empty, and returns the values of the
        /// tree's edges. The whole graph needs at least three nodes. The input graph is only read:
        /// every later step works on, and changes, the new distance graph, which is the object each
        /// step returns.
        /// </summary>
        public static List<T> GetSteinerTree(List<string> nodeNames, Graph<T> graph)
        {
            if (graph.Nodes.Count < 3)
            {
                throw new InvalidOperationException("Cannot find Steiner Tree for graph with less than 3 nodes");
            }
            int[,] pathMatrix;
            Graph<T> distanceGraph = GetCompleteDistanceGraph(graph, nodeNames, out pathMatrix);
            Graph<T> mst = GetMinimumSpanningTree(distanceGraph);
            Graph<T> mstWithSteinerNodes = ReplaceEdgesWithShortestPath(mst, graph, pathMatrix);
            Graph<T> steinerTreeNodes = GetMinimumSpanningTree(mstWithSteinerNodes);
            Graph<T> steinerTreeGraph = ConstructSteinerTree(steinerTreeNodes, nodeNames);
            return steinerTreeGraph.GetValues();
        }

        /// <summary>
        /// Floyd–Warshall fills a cost matrix and a next-hop matrix, where pathMatrix[i, j] is the
        /// NodeOrderList index of the node after i on the cheapest path to j, or -1 when
        /// unreachable. Then a complete graph over the requested keys is built, each edge weighted
        /// by the cheapest path cost between its ends. Pairs without a path get no edge; keys not
        /// in the graph, or reaching no other requested key, get no node.
        /// </summary>
        public static Graph<T> GetCompleteDistanceGraph(Graph<T> graph, List<string> nodeNames, out int[,] pathMatrix)
        {
            int nodeCount = graph.Nodes.Count;
            Graph<T> distanceGraph = new Graph<T>();

            int[,] originalMatrix = new int[nodeCount, nodeCount];
            int[,] tempPathMatrix = new int[nodeCount, nodeCount];
            List<string> orderList = graph.NodeOrderList;
            for (int row = 0; row < nodeCount; row++)
            {
                for (int col = 0; col < nodeCount; col++)
                {
                    originalMatrix[row, col] = int.MaxValue;
                    tempPathMatrix[row, col] = -1;
                }
            }

            // Direct edges seed both matrices symmetrically: the cost in each direction, and each
            // end as the other's next hop.
            foreach (var edge in graph.Edges)
            {
                int fromIndex = orderList.IndexOf(edge.FromNode.Key);
                int toIndex = orderList.IndexOf(edge.ToNode.Key);
                originalMatrix[fromIndex, toIndex] = edge.Cost;
                originalMatrix[toIndex, fromIndex] = edge.Cost;
                tempPathMatrix[fromIndex, toIndex] = toIndex;
                tempPathMatrix[toIndex, fromIndex] = fromIndex;
            }

            // Calculate a complete graph that represents the shortest path between every node
            for (int k = 0; k < nodeCount; k++)
            {
                for (int i = 0; i < nodeCount; i++)
                {
                    for (int j = 0; j < nodeCount; j++)
                    {
                        if (i == j || j == k || i == k)
                            continue;
                        // Unreachable legs are int.MaxValue, so their sum overflows to a negative
                        // number that the distance > 0 test discards. With a-b 1 and b-c 1, k = b
                        // gives a-to-c distance 2, and its next hop becomes the next hop for a to
                        // b, which is b.
                        int distance = originalMatrix[i, k] + originalMatrix[k, j];
                        if (originalMatrix[i, j] > distance && distance > 0)
                        {
                            originalMatrix[i, j] = distance;
                            tempPathMatrix[i, j] = tempPathMatrix[i, k];
                        }
                    }
                }
            }
            pathMatrix = tempPathMatrix;

            foreach (var fromNodeKvp in graph.Nodes)
            {
                foreach (var toNodeKvp in graph.Nodes)
                {
                    if (fromNodeKvp.Key == toNodeKvp.Key)
                        continue;
                    if (nodeNames.Contains(fromNodeKvp.Key) && nodeNames.Contains(toNodeKvp.Key))
                    {
                        int pathCost = -1;
                        List<GraphEdge<T>> path = GetPathFromMatrix(tempPathMatrix, graph, fromNodeKvp.Key, toNodeKvp.Key, out pathCost);
                        if (pathCost != -1)
                        {
                            GraphNode<T> fromNode = distanceGraph.FindNode(fromNodeKvp.Key);
                            if (fromNode == null)
                            {
                                fromNode = distanceGraph.AddNode(fromNodeKvp.Key);
                            }
                            GraphNode<T> toNode = distanceGraph.FindNode(toNodeKvp.Key);
                            if (toNode == null)
                            {
                                toNode = distanceGraph.AddNode(toNodeKvp.Key);
                            }
                            if (fromNode.FindEdge(toNode.Key) == null)
                            {
                                // A single-edge path keeps that edge's value; longer paths take
                                // the value of the original graph's first edge, and
                                // ReplaceEdgesWithShortestPath later deletes these edges and adds
                                // the path's real edges with their own values.
                                T value = path.Count == 1 ? path.ElementAt(0).Value : graph.Edges.ElementAt(0).Value;
                                distanceGraph.AddEdge(fromNode, toNode, value, pathCost);
                            }
                        }
                    }
                }
            }

            return distanceGraph;
        }

        /// <summary>
        /// Follows next hops from fromNode to toNode, collecting each original edge, and returns
        /// the summed cost through pathCost. pathCost is -1, with an empty list, when a key is
        /// missing or the matrix has no path, including fromNode equal to toNode. For the a-b-c
        /// example, a to c yields two edges and cost 0 + 1 + 1 = 2.
        /// </summary>
        public static List<GraphEdge<T>> GetPathFromMatrix(int[,] matrix, Graph<T> graph, string fromNode, string toNode, out int pathCost)
        {
            List<GraphEdge<T>> retVal = new List<GraphEdge<T>>();
            int totalCost = -1;
            int fromNodeIndex = graph.NodeOrderList.IndexOf(fromNode);
            int toNodeIndex = graph.NodeOrderList.IndexOf(toNode);
            if (fromNodeIndex == -1 || toNodeIndex == -1)
            {
                pathCost = totalCost;
                return retVal;
            }
            if (matrix[fromNodeIndex, toNodeIndex] == -1)
            {
                pathCost = totalCost;
                return retVal;
            }
            // Turns the -1 "no path" marker into 0 before edge costs are added.
            totalCost += 1;
            int spIndex = fromNodeIndex;      // starting point index
            while (spIndex != toNodeIndex)
            {
                GraphNode<T> spNode = graph.FindNodeByOrderIndex(spIndex);
                spIndex = matrix[spIndex, toNodeIndex];
                GraphNode<T> destinationNode = graph.FindNodeByOrderIndex(spIndex);
                GraphEdge<T> edge = spNode.FindEdge(destinationNode.Key);
                totalCost += edge.Cost;
                retVal.Add(edge);
            }
            pathCost = totalCost;
            return retVal;
        }

        /// <summary>
        /// Kruskal's algorithm: keeps each edge, cheapest first, whose ends still lie in different
        /// union-find sets, then deletes every other edge from the graph passed in and returns that
        /// same object. List.Sort is not stable, so which of several equal-cost edges is kept does
        /// not follow insertion order.
        /// </summary>
        public static Graph<T> GetMinimumSpanningTree(Graph<T> graph)
        {
            // sort the edges in the graph by cost
            List<GraphEdge<T>> orderedEdges = graph.Edges.ToList();
            orderedEdges.Sort(delegate (GraphEdge<T> x, GraphEdge<T> y)
            {
                return x.Cost.CompareTo(y.Cost);
            });

            // store all edges needed for constructing MST
            List<GraphEdge<T>> mstEdgeList = new List<GraphEdge<T>>();

            // store all nodes for determining cycle formulation
            List<GraphNode<T>> subsetList = new List<GraphNode<T>>();
            foreach (var kvp in graph.Nodes)
            {
                kvp.Value.Parent = kvp.Value; // start be setting node parent as itself
                kvp.Value.Rank = 0; // set rank to be a value of 0 initially
                subsetList.Add(kvp.Value);
            }

            // Find the min cost edges needed to form a MST
            foreach (var edge in orderedEdges)
            {
                GraphNode<T> x = edge.FromNode.GetRoot();
                GraphNode<T> y = edge.ToNode.GetRoot();
                if (x != y)
                {
                    // Adding this edge does not form a cycle, so add it to the list
                    // and join the parents of x and y subsets
                    mstEdgeList.Add(edge);
                    UnionSubset(subsetList, x, y);
                }
            }

            // remove all edges that are not included in the minimum spanning tree
            PruneTree(graph, mstEdgeList);

            // return pruned graph minimum spanning tree
            return graph;
        }

        /// <summary>
        /// Union by rank on two roots: the lower-rank root goes under the higher one, and on a tie
        /// y goes under x and x's rank grows by one, keeping GetRoot's walks short. x and y must
        /// already be roots.
        /// </summary>
        public static void UnionSubset(List<GraphNode<T>> subsetList, GraphNode<T> x, GraphNode<T> y)
        {
            if (x.Rank < y.Rank)
            {
                x.Parent = y;
            }
            else if (x.Rank > y.Rank)
            {
                y.Parent = x;
            }
            else
            {
                // ranks are the same, so we make one the root and increment its rank
                y.Parent = x;
                x.Rank++;
            }
        }

        /// <summary>
        /// Deletes every spanning-tree edge, then adds for each one the edges of the cheapest path
        /// between its ends in the original graph. Intermediate nodes are created as needed, and
        /// connections already present are skipped. pathMatrix must come from
        /// GetCompleteDistanceGraph on the same originalGraph, since its indices follow that
        /// graph's NodeOrderList.
        /// </summary>
        public static Graph<T> ReplaceEdgesWithShortestPath(Graph<T> mst, Graph<T> originalGraph, int[,] pathMatrix)
        {
            List<GraphEdge<T>> graphEdges = mst.Edges.ToList();

            for (int i = graphEdges.Count - 1; i >= 0; i--)
            {
                GraphEdge<T> edge = graphEdges.ElementAt(i);
                mst.DeleteEdge(edge.FromNode.Key, edge.ToNode.Key);
            }

            for (int i = 0; i < graphEdges.Count; i++)
            {
                GraphEdge<T> edge = graphEdges.ElementAt(i);
                int pathCost = -1;
                List<GraphEdge<T>> pathEdgeList = GetPathFromMatrix(pathMatrix, originalGraph, edge.FromNode.Key, edge.ToNode.Key, out pathCost);
                foreach (GraphEdge<T> curEdge in pathEdgeList)
                {
                    GraphEdge<T> graphEdge = originalGraph.FindGraphEdge(curEdge.FromNode.Key, curEdge.ToNode.Key);
                    GraphNode<T> fromNode = mst.FindNode(graphEdge.FromNode.Key);
                    if (fromNode == null)
                    {
                        fromNode = mst.AddNode(graphEdge.FromNode.Key);
                    }
                    GraphNode<T> toNode = mst.FindNode(graphEdge.ToNode.Key);
                    if (toNode == null)
                    {
                        toNode = mst.AddNode(graphEdge.ToNode.Key);
                    }
                    if (fromNode.FindEdge(toNode.Key) == null)
                    {
                        mst.AddEdge(fromNode, toNode, graphEdge.Value, graphEdge.Cost);
                    }
                }
            }

            return mst;
        }

        /// <summary>
        /// Repeatedly removes a node with exactly one edge that is not in nodeNames, until a pass
        /// removes nothing; each removal can turn a neighbour into a new leaf. The scan restarts
        /// after each deletion because graph.Nodes cannot change during enumeration. Requested
        /// nodes and nodes with no edges stay, and ElementAt(0) throws when nodeNames is empty.
        /// </summary>
        public static Graph<T> ConstructSteinerTree(Graph<T> graph, List<string> nodeNames)
        {
            GraphNode<T> startingNode = graph.FindNode(nodeNames.ElementAt(0));  // grab the first node as our root of the tree
            bool deletedNodes = false;
            do
            {
                deletedNodes = false;
                foreach (var kvp in graph.Nodes)
                {
                    GraphNode<T> node = kvp.Value;
                    if (node.Edges.Count == 1 && !nodeNames.Contains(node.Key))
                    {
                        graph.DeleteNode(node.Key);
                        deletedNodes = true;
                        break;
                    }
                }
            } while (deletedNodes);

            return graph;
        }

        /// <summary>
        /// Walks Edges from the end because DeleteEdge removes entries from that list.
        /// </summary>
        public static void PruneTree(Graph<T> graph, List<GraphEdge<T>> edgesToKeep)
        {
            for (int i = graph.Edges.Count - 1; i >= 0; i--)
            {
                GraphEdge<T> currentEdge = graph.Edges.ElementAt(i);
                if (edgesToKeep.IndexOf(currentEdge) == -1)
                {
                    graph.DeleteEdge(currentEdge.FromNode.Key, currentEdge.ToNode.Key);
                }
            }
        }

        /// <summary>
        /// The first line lists node names separated by single spaces, and each later line is "from
        /// to cost" using names from the first line. Each edge's value is "from_to"; a cost below 1
        /// is rejected by AddEdge, and a non-integer cost makes Int32.Parse throw.
        /// </summary>
        public static Graph<string> FromTestInput(string filePath)
        {
            Graph<string> g = new Graph<string>();
            string[] lines = System.IO.File.ReadAllLines(filePath);
            if (lines.Length == 0)
            {
                throw new Exception("Input graph is empty");
            }

            string[] nodes = lines[0].Split(' ');

            foreach (string node in nodes)
            {
                g.AddNode(node);
            }

            for (int i = 1; i < lines.Length; i++)
            {
                string[] lineParts = lines[i].Split(' ');
                if (lineParts.Length < 3)
                {
                    throw new Exception("Input line not properly formatted.  Each line must describe an edge and contain space-separated nodename1, nodename2, and edge weight eg. " + "\"a b -1\"");
                }

                string fromName = lineParts[0];
                string toName = lineParts[1];
                int cost = Int32.Parse(lineParts[2]);
                g.AddEdge(g.FindNode(fromName), g.FindNode(toName), fromName + "_" + toName, cost);
            }

            return g;
        }
    }

    /// <summary>
    /// Parent and Rank are union-find state for GetMinimumSpanningTree; DistanceFromStart and
    /// PreviousNode are scratch state for GetShortestPath. Edges is keyed by the neighbour's key,
    /// so a node holds at most one edge to each neighbour.
    /// </summary>
    public class GraphNode<T>
    {
        private Dictionary<string, GraphEdge<T>> edges;
        private string key;
        private int distanceFromStart;
        private GraphNode<T> previousNode;
        public GraphNode<T> Parent;
        public int Rank;

        public GraphNode(string entityName)
        {
            this.key = entityName;
            this.edges = new Dictionary<string, GraphEdge<T>>();
            Parent = this;
            Rank = 0;
        }

        /// <summary>
        /// Follows Parent links until it reaches a node that is its own parent, the representative
        /// of this node's set.
        /// </summary>
        public GraphNode<T> GetRoot()
        {
            GraphNode<T> curParent = Parent;
            while (curParent != curParent.Parent)
            {
                curParent = curParent.Parent;
            }
            return curParent;
        }

        public int DistanceFromStart
        {
            get { return distanceFromStart; }
            set
            {
                distanceFromStart = value;
            }
        }

        public GraphEdge<T> FindEdge(string toNode)
        {
            GraphEdge<T> newEdge;
            Edges.TryGetValue(toNode, out newEdge);
            return newEdge;
        }

        /// <summary>
        /// Changing Key does not re-key this node in Graph.Nodes, NodeOrderList or its neighbours'
        /// Edges dictionaries.
        /// </summary>
        public string Key
        {
            get { return key; }
            set
            {
                key = value;
            }
        }

        public GraphNode<T> PreviousNode
        {
            get
            {
                return previousNode;
            }
            set
            {
                previousNode = value;
            }

        }

        public Dictionary<string, GraphEdge<T>> Edges
        {
            get
            {
                return edges;
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if an edge to that key already exists, which is
        /// why Graph.AddEdge checks first.
        /// </summary>
        public GraphEdge<T> AddEdge(GraphNode<T> toNode, T join, int cost)
        {
            GraphEdge<T> edge = new GraphEdge<T>(this, toNode, join, cost);
            edges.Add(toNode.key, edge);
            return edge;
        }
    }
    
    /// <summary>
    /// One direction of a connection; the reverse direction is a separate object with the same
    /// value and cost. Cost and Value are fixed at construction, while the endpoints can be
    /// reassigned.
    /// </summary>
    public class GraphEdge<T>
    {
        private int cost;
        private GraphNode<T> fromNode;
        private GraphNode<T> toNode;
        private T value;

        public GraphEdge(GraphNode<T> fromNode, GraphNode<T> toNode, T value, int cost)
        {
            this.cost = cost;
            this.fromNode = fromNode;
            this.toNode = toNode;
            this.value = value;
        }

        /// <summary>
        /// Display text such as "a &lt;===&gt; b".
        /// </summary>
        public string Name
        {
            get
            {
                return $"{FromNode.Key} <===> {ToNode.Key}";
            }
        }

        public GraphNode<T> FromNode
        {
            get
            {
                return fromNode;
            }
            set
            {
                fromNode = value;
            }
        }

        public GraphNode<T> ToNode
        {
            get
            {
                return toNode;
            }
            set
            {
                toNode = value;
            }
        }

        public int Cost
        {
            get { return cost; }
        }

        public T Value
        {
            get { return value; }
        }
    }
}

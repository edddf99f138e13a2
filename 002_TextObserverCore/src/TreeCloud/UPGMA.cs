/*
 * Builds a rooted tree by neighbor joining. CreateSubtree picks the closest pair from the Q-matrix
 * and joins it into a new cluster node. It then shrinks the distance matrix by one row and column
 * and calls itself until two entries remain, which become the root. Each join appends a TreeNode
 * to the shared node list and finds its children in that list by matching names, so every leaf
 * must already be in the list under the name used in the taxa list. The returned string is the
 * root cluster in Newick-like form, with each cluster written as a parenthesised pair followed by
 * a colon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TextObserver.Core.TreeCloud
{
    internal sealed class UPGMA
    {
        /// <summary>
        /// This is the list passed to the constructor. CreateSubtree appends one node per join, so
        /// the caller finds the finished tree in it.
        /// </summary>
        private readonly List<TreeNode> _nodes;
        public List<TreeNode> Nodes()
        {
            return _nodes;
        }
        public UPGMA(List<TreeNode> nodes)
        {
            _nodes = nodes;
        }

        /// <summary>
        /// Row q of distanceMatrix must hold the distances of currentTaxaNames[q]. Only the row
        /// count is checked against the name count.
        /// </summary>
        public string CreateSubtree(List<List<double>> distanceMatrix, List<string> currentTaxaNames)
        {
            if (distanceMatrix.Count != currentTaxaNames.Count)
            {
                throw new ArgumentException(AppText.Get("Dimensions of matrix and taxa names don't match! "));
            }
            
            //if distance matrix is only 2x2: join these two taxa together into a new root cluster
            if (distanceMatrix.Count == 2)
            {
                // The root string keeps the trailing colon like every cluster. Entry 1 gets the
                // whole remaining distance and entry 0 gets none, so the two children carry
                // d[0][1] and 0 as lengths.
                var newCluster = string.Create(CultureInfo.InvariantCulture, $"({currentTaxaNames[1]}:{distanceMatrix[0][1]},{currentTaxaNames[0]}):");
                
                var rootNode = new TreeNode
                {
                    Name = newCluster,
                    Angle = 2 * Math.PI,
                    IsRoot = true
                };
                // Children are found by name, so any leaf or earlier cluster whose Name equals
                // either remaining entry is attached. A leaf counts as one descendant and a
                // cluster adds its own count.
                foreach(var node in Nodes())
                {
                    if(node.Name == currentTaxaNames[1] || node.Name == currentTaxaNames[0])
                    {
                        rootNode.AddChild(Nodes().IndexOf(node));
                        rootNode.ChildNodes.Add(node);
                        node.Length = node.Name == currentTaxaNames[1] ? distanceMatrix[0][1] : 0;
                        rootNode.Descendants += node.IsLeaf ? 1 : node.Descendants;
                    }
                }
                Nodes().Add(rootNode);
                // Id is the node's position in the shared list, which is the last index because
                // the node was just appended.
                rootNode.Id = Nodes().IndexOf(rootNode);
                return newCluster;
            }
            //otherwise: do Neighbor-Joining (NJ), update the distance matrix and call NJ again with the updated matrix
            else
            {
                // Find pairs of taxa (i, j) that minimize the Q-matrix
                var nearestNeigbour = FindNearestNeigbour(CalculateQMatrix(distanceMatrix));
                var taxaNeighbourI = nearestNeigbour.Item1;
                var taxaNeighbourJ = nearestNeigbour.Item2;

                var branchLengthI = CalculateNewDistances(distanceMatrix, taxaNeighbourI, taxaNeighbourJ);
                
                //take the two taxa out and add them together as a new neighbour, ie new cluster
                var newCluster = string.Create(CultureInfo.InvariantCulture, $"({currentTaxaNames[taxaNeighbourI]}:{branchLengthI},{currentTaxaNames[taxaNeighbourJ]}:{distanceMatrix[taxaNeighbourI][taxaNeighbourJ] - branchLengthI}):");

                var newNode = new TreeNode
                {
                    Name = newCluster
                };
                foreach(var node in Nodes())
                {
                    if(node.Name == currentTaxaNames[taxaNeighbourI] || node.Name == currentTaxaNames[taxaNeighbourJ])
                    {
                        newNode.AddChild(Nodes().IndexOf(node));
                        newNode.ChildNodes.Add(node);
                        node.Length = node.Name == currentTaxaNames[taxaNeighbourI] ? branchLengthI : distanceMatrix[taxaNeighbourI][taxaNeighbourJ] - branchLengthI;
                        newNode.Descendants += node.IsLeaf ? 1 : node.Descendants;
                    }
                }
                Nodes().Add(newNode);
                newNode.Id = Nodes().IndexOf(newNode);
                // When the first two children are both leaves, only the first one is flagged as
                // having a sister leaf.
                if (newNode.ChildNodes.Count >= 2 && newNode.ChildNodes[0].IsLeaf && newNode.ChildNodes[1].IsLeaf)
                {
                    newNode.ChildNodes[0].HasSisterLeaf = true;
                }

                // Make a new, smaller taxa names list (-2, and then +1 for the cluster name)
                
                var newCurrentTaxaNames = new List<string>(currentTaxaNames.Count - 1);
                for (int q = 0; q < currentTaxaNames.Count; q++)
                {
                    //ignore the entries i and j
                    if (q != taxaNeighbourI && q != taxaNeighbourJ)
                    {
                        newCurrentTaxaNames.Add(currentTaxaNames[q]);
                    }
                    else if (q == taxaNeighbourI)
                    {
                        //add the new cluster name
                        newCurrentTaxaNames.Add(newCluster);
                    }
                }
                var indexOfNewCluster = newCurrentTaxaNames.IndexOf(newCluster);
                // Make a new distance matrix that corresponds to the new taxa names list
                var newDistanceMatrix = new List<List<double>>(newCurrentTaxaNames.Count);
                for (int q = 0; q < newCurrentTaxaNames.Count; q++)
                {
                    newDistanceMatrix.Add(Enumerable.Repeat(0.0, newCurrentTaxaNames.Count).ToList());
                }
                // Calculate the new distances between the new cluster and the remaining taxa
                // average the distances between the two taxa in the new cluster and the other taxa
                var newDistancesClusterTaxa = Enumerable.Repeat(0.0, newCurrentTaxaNames.Count).ToList();
                for (int q = 0; q < newCurrentTaxaNames.Count; q++)
                {
                    if(q == indexOfNewCluster)
                    {
                        newDistancesClusterTaxa[q] = 0.0;
                        continue;
                    }
                    // Names are mapped back to old rows by IndexOf, so if names repeat, the first
                    // matching row is used.
                    var indexOfTaxa = currentTaxaNames.IndexOf(newCurrentTaxaNames[q]);
                    
                    newDistancesClusterTaxa[q] = CalculateNewDistancesClusterTaxa(distanceMatrix, taxaNeighbourI, taxaNeighbourJ, indexOfTaxa);
                }
                // Fill the new distance matrix
                // rest of newDistanceMatrix after row and column of newCluster are filled
                newDistanceMatrix[indexOfNewCluster] = newDistancesClusterTaxa;
                for (int q = 0; q < newCurrentTaxaNames.Count; q++)
                {
                    if (q != indexOfNewCluster)
                    {
                        var newDistanceFill = Enumerable.Repeat(0.0, newCurrentTaxaNames.Count).ToList();
                        for (int j = 0; j < newCurrentTaxaNames.Count; j++)
                        {
                            // Pairs of old taxa copy their old distance. The cluster column
                            // mirrors the cluster row, which keeps the matrix symmetric.
                            if (currentTaxaNames.Contains(newCurrentTaxaNames[q]) && currentTaxaNames.Contains(newCurrentTaxaNames[j]))
                            {
                                var indexOfTaxaQ = currentTaxaNames.IndexOf(newCurrentTaxaNames[q]);
                                var indexOfTaxaJ = currentTaxaNames.IndexOf(newCurrentTaxaNames[j]);
                                newDistanceFill[j] = distanceMatrix[indexOfTaxaQ][indexOfTaxaJ];
                            }
                            else if (j == indexOfNewCluster)
                            {
                                newDistanceFill[j] = newDistanceMatrix[j][q];
                            }
                        }

                        newDistanceMatrix[q] = newDistanceFill;
                    }
                }
                // Each call removes one row and column, so the recursion reaches the 2x2 case
                // after n-2 joins for n starting taxa.
                return CreateSubtree(newDistanceMatrix, newCurrentTaxaNames);
            }
        }

        // Helping functions

        private static List<List<double>> CalculateQMatrix(List<List<double>> distanceMatrix)
        {
            var qMatrix = new List<List<double>>(distanceMatrix.Count);
            
            //Calc the Q Matrix
            //Based on the Q-matrix formula:
            //Q(i, j) = (N - 2) * d(i, j) - sum(d(i, k)) for all taxa k in the distance matrix - sum(d(j, k)) for all taxa k in the distance matrix
            for (int i = 0; i < distanceMatrix.Count; i++)
            {
                var qMatrixRow = new List<double>(distanceMatrix.Count);

                for (int j = 0; j < distanceMatrix.Count; j++)
                {
                    // Entries on and above the diagonal hold 10000, so the minimum search passes
                    // over them while real Q values stay below it. This way each pair is scored
                    // once.
                    if (i <= j)
                    {
                        qMatrixRow.Add(10000);
                    }
                    else
                    {
                        // Row sums stand in for the sums over k. For three taxa, d(i,j)=4 and row
                        // sums 10 and 6 give (3-2)*4-10-6 = -12.
                        var qValue = (distanceMatrix.Count - 2) * distanceMatrix[i][j] -
                                     CalculateDistancesInMatrixColRow(distanceMatrix, i) -
                                     CalculateDistancesInMatrixColRow(distanceMatrix, j);
                        qMatrixRow.Add(qValue);
                    }
                }

                qMatrix.Add(qMatrixRow);
            }
            
            return qMatrix;
        }

        /// <summary>
        /// Takes each row's minimum, then the first row holding the overall minimum and the first
        /// column in that row equal to it. Ties therefore go to the lowest row, then the lowest
        /// column. If no column matches, column 0 is used.
        /// </summary>
        private static (int, int) FindNearestNeigbour(List<List<double>> qMatrix)
        {
            var nearestNeighbourList = new List<double>(qMatrix.Count);

            for (int i = 0; i < qMatrix.Count; i++)
            {
                nearestNeighbourList.Add(qMatrix[i].Min());
            }

            var overallMinQ = nearestNeighbourList.Min();
            
            var taxaNeighbourI = nearestNeighbourList.IndexOf(overallMinQ);
            
            var taxaNeighbourJ = qMatrix[taxaNeighbourI].FindIndex(q => q == overallMinQ);
            if (taxaNeighbourJ < 0)
            {
                taxaNeighbourJ = 0;
            }

            return (taxaNeighbourI, taxaNeighbourJ);
        }
        
        private static double CalculateDistancesInMatrixColRow(List<List<double>> distanceMatrix, int q)
        {
            // The sum covers the whole row, including the diagonal entry.
            return (distanceMatrix[q]).Sum();
        }
        
        private static double CalculateNewDistances(List<List<double>> distanceMatrix, int taxaI, int taxaJ)
        {
            // For three taxa the factor is 1/2. With two taxa the divisor would be zero, but
            // CreateSubtree handles the 2x2 case without calling this.
            return 0.5 * distanceMatrix[taxaI][taxaJ] + (1d / (2 * (distanceMatrix.Count - 2))) *
                (CalculateDistancesInMatrixColRow(distanceMatrix, taxaI) - CalculateDistancesInMatrixColRow(distanceMatrix, taxaJ));
        }

        private static double CalculateNewDistancesClusterTaxa(List<List<double>> distanceMatrix, int taxaI, int taxaJ, int taxaQ)
        {
            // Subtracting d(I,J) removes the length shared by both members, so the result is
            // measured from the new node.
            return 0.5 * (distanceMatrix[taxaI][taxaQ] + distanceMatrix[taxaJ][taxaQ] - distanceMatrix[taxaI][taxaJ]);
        }
    }
}

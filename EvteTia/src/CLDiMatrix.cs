/*
 * Holds a rows-by-columns integer matrix as an array of row arrays, with its size kept in nrows
 * and ncols. The constructors and init allocate zero-filled rows. copy and the copying constructor
 * duplicate another matrix cell by cell. The indexer hands out a whole row, so callers reach a
 * cell as m[i][j].
 */
namespace EvteTia
{
    public class CLDiMatrix
    {
        private int nrows, ncols;
        private int[][] p;
    
        // The following are constructors for the CLDiMatrix class.
        public CLDiMatrix()
            {nrows = 1;
             // The default matrix is 1x1 and holds the single value 1.
             ncols = 1;
             p = new int[nrows][];
            for (int i = 0; i < nrows; i++)
                p[i] = new int[ncols];
             p[0][0] = 1;
            }

        public CLDiMatrix(int i,int j)
            {
	        nrows = i;
	        ncols = j;
            p = new int[nrows][];
            // The parameter i is reused as the loop counter once its value is stored in nrows. New
            // int rows start filled with zeros.
            for (i = 0; i < nrows; i++)
                p[i] = new int[ncols];
            }

        public CLDiMatrix(CLDiMatrix b)
            {
	        nrows = b.nrows;
	        ncols = b.ncols;
            p = new int[nrows][];
            for (int i=0;i<nrows;i++)
            {
                p[i] = new int[ncols];
                for (int j=0;j<ncols;j++)
                    p[i][j] = b[i][j];
            }
      
            }

        /// <summary>
        /// Replaces the storage with a zero-filled matrix of the new size. A row fetched earlier
        /// through the indexer still refers to the old storage.
        /// </summary>
        public void init(int i,int j)
            {
	        nrows = i;
	        ncols = j;
            p = new int[nrows][];
            for (i = 0; i < nrows; i++)
                p[i] = new int[ncols];
            }  

        // The following is the index operator for the CLDiMatrix class.
        public int [] this[int i]
          { get { return p[i];}
            // The setter swaps in a whole row array, and that array is stored as given.
            set { p[i] = value;}
           }
        // povides a way of getting size of matrix
        public int getRows() { return nrows;}
        public int getCols() { return ncols;}
    
        // zeros the matrix
        public void zero()
            {
    	    for (int i=0; i<nrows; i++)
    		    for (int j=0; j<ncols; j++)
    			    p[i][j] = 0;
            }
   
        // copies a matrix
        public void copy(CLDiMatrix b)
            {
    	    // init reallocates to b's size first, so copy works whatever this matrix's current
    	    // dimensions are.
    	    init(b.nrows, b.ncols);
    	    for (int i=0; i<nrows; i++) 
    		    for (int j=0; j<ncols; j++)
    				p[i][j] = b.p[i][j];
            }
};
}

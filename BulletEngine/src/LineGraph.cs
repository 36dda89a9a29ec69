/*
 * Keeps a fixed-length history of float samples with the newest at index 0, offers simple
 * statistics over it, and draws it as a line or filled graph into a screen rectangle. Draw scales
 * each value between the caller's min and max, builds vertices and renders them through a
 * BasicEffect, then restores the device viewport.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
	public class LineGraph
	{
		private readonly float[] m_Values;
		
		private BasicEffect m_Effect;
		private VertexDeclaration m_VertexDecl;
		private VertexPositionColor[] m_Vertices;
		
		public LineGraph(int numValues, GraphicsDevice device)
		{
			m_Values = new float[numValues];
			
			m_VertexDecl = VertexPositionColor.VertexDeclaration;
			m_Effect = new BasicEffect( device );
			
			m_Effect.LightingEnabled = false;			
			m_Effect.VertexColorEnabled = true;
			
			m_Effect.View = Matrix.Identity;
			m_Effect.Projection = Matrix.Identity;
			m_Effect.World = Matrix.Identity;
			
			m_Effect.TextureEnabled = false;
			m_Effect.Texture = null;
			
		    // Sized for filled mode, which needs two vertices per value; line mode uses only the
		    // first Length entries.
		    m_Vertices = new VertexPositionColor[2*numValues];
		}
		
		public int Length
		{
			get { return m_Values.Length; }
		}
		
		public void AddValue(float value)
		{
			// Each value moves one slot toward the end and the oldest falls off: [3, 2, 1] after
			// AddValue(4) becomes [4, 3, 2].
			for ( int i=m_Values.Length-1; i > 0; i-- )
			{
				m_Values[i] = m_Values[i-1];
			}			
			m_Values[0] = value;
		}
		
		public void ClearValues()
		{
			for ( int i=0; i < m_Values.Length; i++ )
			{
				m_Values[i] = 0.0f;
			}
		}
		
		public float FindMinVal()
		{
			float min = m_Values[0];
			foreach ( float v in m_Values )
			{
				if ( v < min ) min = v;
			}
			return min;
		}
		
		public float FindMaxVal()
		{
			float max = m_Values[0];
			foreach ( float v in m_Values )
			{
				if ( v > max ) max = v;
			}
			return max;
		}
		
		public float[] GetLastNValues(int N)
		{
			// N is clamped to 0..Length and the newest N values are returned: with 5 values, N = 8
			// gives 5 and N = -2 gives none.
			float[] lastNVals = new float[ Math.Max( 0, Math.Min( N, m_Values.Length ) ) ];
			for ( int i=0; i < lastNVals.Length; i++ )
			{
				lastNVals[i] = m_Values[i];
			}
			
			return lastNVals;
		}
		
		public float GetLastNAvg(int N)
		{
			float[] nVals = GetLastNValues(N);
			if ( nVals.Length > 0 )
			{
				float sum = nVals[0];
				for ( int i=1; i < nVals.Length; i++ )
				{
					sum += nVals[i];
				}
				sum = sum / nVals.Length;
				return sum;
			}
			
			return float.NaN;
		}
		
		public void GetMinMaxMean(out float minVal, out float maxVal, out float meanVal)
		{
			float sum = 0;
			
			minVal = m_Values[0];
			maxVal = minVal;
			
			foreach ( float v in m_Values )
			{
				sum += v;
				if ( v < minVal ) minVal = v;
				if ( v > maxVal ) maxVal = v;
			}
			meanVal = sum / m_Values.Length;
		}
		
		public void Draw(GraphicsDevice device, Rectangle screenPlacement, Color lineColor, float minVal, float maxVal, bool fillUnderLine)
		{
			// save existing viewport			
			Viewport origVP = device.Viewport;

			// screen placement of the picture.
			Viewport viewPort = origVP;
			viewPort.X = screenPlacement.X;
			viewPort.Y = screenPlacement.Y;
			viewPort.Width = screenPlacement.Width;
			viewPort.Height = screenPlacement.Height;

			device.Viewport = viewPort;
			
		    float delta = maxVal - minVal;
		    int vertsPerValue = fillUnderLine ? 2 : 1;
		    int vertexCount = vertsPerValue * m_Values.Length;
		    
		    // Draw
		    m_Effect.Projection = Matrix.CreateOrthographicOffCenter(0, m_Values.Length, 0, 1, 0, 1);
		    
		    // Convert our values into vertices
		    for ( int i=0; i < m_Values.Length; i++ )
		    {
		    	// The projection maps x 0..Length and y 0..1 onto the rectangle, so values are
		    	// scaled to unit height: with minVal 10 and maxVal 30, a value of 25 sits at 0.75.
		    	m_Vertices[i*vertsPerValue].Position = new Vector3(i, (m_Values[i]-minVal)/delta, 0);
		    	
		    	// In filled mode each top vertex is followed by one at y = 0, so the triangle
		    	// strip zigzags between the line and the bottom edge.
		    	if ( fillUnderLine ) 
		    		m_Vertices[i*vertsPerValue + 1].Position = new Vector3(i, 0, 0);
		    }
		    
		    // Apply the line color
		    for ( int i=0; i < m_Vertices.Length; i++ )
		    {
		    	m_Vertices[i].Color = lineColor;
		    }
		    
		    // Culling is disabled so the strip's triangles are drawn whichever way their winding
		    // faces.
		    device.RasterizerState = RasterizerState.CullNone;
		    
		    // Start the draw by applying the effect. This sets the current
		    // technique and passes to the ones we specified in the effect,
		    // preparing for rendering.
		    foreach (EffectPass pass in m_Effect.CurrentTechnique.Passes)
		    {
		        pass.Apply();
		
		        // A strip of n vertices holds n - 2 triangles or n - 1 line segments: 10 values
		        // give 20 vertices and 18 triangles when filled, or 10 vertices and 9 segments as
		        // a line.
		        device.DrawUserPrimitives<VertexPositionColor>
		            (fillUnderLine ? PrimitiveType.TriangleStrip : PrimitiveType.LineStrip,
		             m_Vertices,
		             0,
		             fillUnderLine ? vertexCount - 2 : vertexCount - 1 );
		    }

			// restore original viewport
			device.Viewport = origVP;
		}
		
	}
}

/*
 * Moves an integer counter toward a target so that it covers the distance in a fixed period.
 * Setting Target fixes the step from the current value, and each Update adds that step scaled by
 * the elapsed share of the period.
 */
using System;

public class TraceCounter
{
	const float DEFAULT_PERIOD = 0.5f;

	public bool Done
	{
		get { return m_currentValue == m_targetValue; }
	}

	public int Current
	{
		get { return (int)m_currentValue; }
	}

	public int Start
	{
		set { m_currentValue = value; }
	}

	public int Target
	{
		get { return (int)m_targetValue; }
		set
		{
			m_targetValue = value;
			m_increaseValue = value - m_currentValue;
		}
	}

	private float m_currentValue;
	private float m_targetValue;
	private float m_increaseValue;
	private float m_period;

	public TraceCounter()
	{
		Init(0, 0, DEFAULT_PERIOD);
	}

	public void Init(int start, int end, float period = DEFAULT_PERIOD)
	{
		m_currentValue = start;
		m_targetValue = end;
		m_increaseValue = 0;
		m_period = period;
	}

	public int Update(float deltaTime)
	{
		if(Done)
		{
			return Current;
		}

		// Example: from 0 to 100 with a 0.5 s period, each 0.1 s update adds 20 and reaches 100
		// after five updates; Min stops the count at the target.
		float add = m_increaseValue * (deltaTime / m_period);
		m_currentValue = Math.Min(m_currentValue + add, m_targetValue);
		return Current;
	}
}

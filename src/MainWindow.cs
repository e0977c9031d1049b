/*
 * Animates hard disks on a WPF canvas in three modes picked by radio buttons. The first two modes
 * have a few or many disks bouncing elastically off the walls and each other. The third has disks
 * oscillating about fixed lattice points. Init places the disks for the current mode, and
 * SetGeometry draws them: one marked disk goes into its own element and the rest into one geometry
 * group. A DispatcherTimer, toggled by clicking the canvas, advances either the event-driven
 * collision solver CalcNext or the lattice clock t on each tick. The mode index iPhase and the
 * slider value temp are shared by all these steps, and changing either one rebuilds the scene.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MolMotion
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Positions in x and y are the top-left corner of a disk's bounding box, so a disk's
        /// center is at (x + r, y + r). The disks move within 0..xmax and 0..ymax.
        /// </summary>
        const int xmax = 800;
        const int ymax = 600;
        const int r = 20;
        /// <summary>
        /// r2 is the diameter, the center distance at which two disks touch.
        /// </summary>
        const int r2 = 40;
        /// <summary>
        /// The nx by ny lattice of phase 2 holds 16 x 12 = 192 disks, which matches the length of
        /// the per-disk arrays below.
        /// </summary>
        const int nx = 16;
        const int ny = 12;


        public MainWindow()
        {
            InitializeComponent();
            // Ticks come every 200 ms; the timer is stopped, so the animation starts paused until
            // the first click on the canvas.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// Per-phase settings indexed by iPhase: iNumP is the disk count and iMark is the index of
        /// the disk drawn in ballMarked instead of the group.
        /// </summary>
        int[] iNumP = new int[3];
        int[] iMark = new int[3];
        int iPhase;
        double dt = 0.5;
        double[] x = new double[192];
        double[] y = new double[192];
        double[] vx = new double[192];
        double[] vy = new double[192];
        /// <summary>
        /// Phase 2 only: each disk moves along a straight line with x and y amplitudes amplx and
        /// amply, both driven by the same cos(t + phase).
        /// </summary>
        float[] amplx = new float[192];
        float[] amply  = new float[192];
        float[] phase = new float[192];
        double t;
        DispatcherTimer dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
        Random rnd = new Random();
        /// <summary>
        /// Speed scale set by the slider; phase 0 and 1 velocities grow linearly with it, phase 2
        /// amplitudes with its square.
        /// </summary>
        float temp;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The canvas is enlarged by one diameter so a disk whose corner sits at xmax or ymax
            // still fits inside it.
            canvas1.Width = xmax + r2;
            canvas1.Height = ymax + r2;
            ballMarked.Width = 2*r;
            ballMarked.Height = 2*r;

            iNumP[0] = 15;
            iMark[0] = 0;
            iNumP[1] = 192;
            iMark[1] = 96;
            iNumP[2] = 192;
            iMark[2] = 104;
            iPhase = 0;
            temp = 2;
            Width = 600;

            Init();
        }

        private void Init()
        {
            switch (iPhase)
            {
                case 0:
                case 1:
                    int n = iNumP[iPhase];
                    int i;
                    bool hit = false;
                    // Rejection sampling: each new disk is re-drawn at random, with no retry
                    // limit, until it overlaps none of the disks placed before it.
                    for (i = 0; i < n; i++)
                    {
                        do
                        {
                            x[i] = rnd.Next(xmax);
                            y[i] = rnd.Next(ymax);
                            hit = false;
                            for (int j = 0; j < i; j++)
                            {
                                // Compares squared center distance with (2r)^2, so touching disks
                                // are rejected too.
                                if ((x[j] - x[i]) * (x[j] - x[i])
                                    + (y[j] - y[i]) * (y[j] - y[i]) <= 4 * r * r)
                                {
                                    hit = true;
                                    break;
                                }
                            }
                        } while (hit);
                        // 30 / (iPhase + 1) is integer division, giving 30 in phase 0 and 15 in
                        // phase 1. With temp = 2 in phase 0, each component lies in (-30, 30).
                        vx[i] = 30 / (iPhase + 1) * temp * (rnd.NextDouble() - 0.5);
                        vy[i] = 30 / (iPhase + 1) * temp * (rnd.NextDouble() - 0.5);
                    }
                    break;
                case 2:
                    for (int iy = 0; iy < ny; iy++)
                    {
                        for (int ix = 0; ix < nx; ix++)
                        {
                            // Reuses the i declared in the shared switch scope; i runs 0..191 row
                            // by row.
                            i = nx * iy + ix;
                            float a = (float)(2 * Math.PI * rnd.NextDouble());
                            // b is the oscillation amplitude, up to 2 * temp^2; for temp = 2 that
                            // is up to 8 pixels, pointed in the random direction a.
                            float b = 2 * temp * temp * (float)rnd.NextDouble();
                            amplx[i] = b * (float)Math.Cos(a);
                            amply[i] = b * (float)Math.Sin(a);
                            phase[i] = 2 * (float)Math.PI * (float)rnd.NextDouble();
                        }
                    }
                    t = 0;
                    break;
            }
            SetGeometry();
        }

        private void SetGeometry()
        {
            GeometryGroup myGeometryGroup = new GeometryGroup();
            myGeometryGroup.FillRule = FillRule.Nonzero;

            int n;
            if (iPhase < 2)
            {
                n = iNumP[iPhase];
                for (int i = 0; i < n; i++)
                {
                    // The marked disk is moved by setting its Canvas position, while every other
                    // disk becomes a circle centered at (x + r, y + r).
                    if (i == iMark[iPhase])
                    {
                        this.ballMarked.SetValue(Canvas.LeftProperty, x[i]);
                        this.ballMarked.SetValue(Canvas.TopProperty, y[i]);
                    }
                    else
                    {
                        myGeometryGroup.Children.Add(new EllipseGeometry(new Point(x[i] + r, y[i] + r), r, r));
                    }
                }
                this.ballOthers.Data = myGeometryGroup;
            }
            else
            {
                for (int iy = 0; iy < ny; iy++)
                {
                    for (int ix = 0; ix < nx; ix++)
                    {
                        int i = nx * iy + ix;
                        // Lattice spacing uses integer division: 800 / 15 = 53 and 600 / 11 = 54.
                        // Positions are recomputed from t on every call, not integrated.
                        x[i] = xmax / (nx - 1) * ix + amplx[i] * Math.Cos(t + phase[i]);
                        y[i] = ymax / (ny - 1) * iy + amply[i] * Math.Cos(t + phase[i]);
                        if (i == iMark[iPhase])
                        {
                            this.ballMarked.SetValue(Canvas.LeftProperty, x[i]);
                            this.ballMarked.SetValue(Canvas.TopProperty, y[i]);
                        }
                        else
                        {
                            myGeometryGroup.Children.Add(new EllipseGeometry(new Point(x[i] + r, y[i] + r), r, r));
                        }
                    }
                }
                this.ballOthers.Data = myGeometryGroup;
            }
        }

        /// <summary>
        /// Advances phases 0 and 1 by ddt, event by event. It collects wall and pair contacts that
        /// happen within ddt, moves every disk to the earliest one, and updates the velocities of
        /// the disks involved. It then recurses on the remaining time.
        /// </summary>
        private void CalcNext(int numP, double ddt)
        {
            if (ddt <= 0) return;

            int numCand=0;
            double[] tcand = new double[5*numP];
            int[] iP = new int[5*numP];
            int[] iWall = new int[5*numP];
            double tcoll;
            int numCollided = 0;
            int[] iCollided = new int[10];
            int iCand = -1;

            // A wall candidate is recorded only when this step would carry the disk's corner past
            // 0 or past the far limit.
            for (int i = 0; i < numP; i++)
            {
                double newX = x[i] + vx[i] * ddt;
                if (newX <= 0 || xmax < newX)
                {
                    if (xmax < newX)
                    {
                        // The time to reach the boundary lies within 0..ddt because the crossing
                        // happens inside this step. For example, x = 790, vx = 40, ddt = 0.5 gives
                        // newX = 810 and tcoll = 10 / 40 = 0.25.
                        tcoll = (xmax - x[i]) / vx[i];
                    }
                    else
                    {
                        tcoll = (0 - x[i]) / vx[i];
                    }
                    tcand[numCand] = tcoll;
                    iP[numCand] = i;
                    // iWall holds -1 for an x wall, -2 for a y wall, or the index of the partner
                    // disk for a pair.
                    iWall[numCand] = -1;
                    numCand++;
                }
                double newY = y[i] + vy[i] * ddt;
                if (newY <= 0 || ymax < newY)
                {
                    if (ymax < newY)
                    {
                        tcoll = (ymax - y[i]) / vy[i];
                    }
                    else
                    {
                        tcoll = (0 - y[i]) / vy[i];
                    }
                    tcand[numCand] = tcoll;
                    iP[numCand] = i;
                    iWall[numCand] = -2;
                    numCand++;
                }
            }

            for (int j = 0; j < numP - 1; j++)
            {
                for (int j2 = j + 1; j2 < numP; j2++)
                {
                    double newDX = x[j2] - x[j];
                    double newDY = y[j2] - y[j];
                    double newVDX = vx[j2] - vx[j];
                    double newVDY = vy[j2] - vy[j];
                    // Cheap rejection: if the gap on either axis exceeds how far the relative
                    // motion can close it during ddt, the pair cannot meet.
                    if((Math.Abs(newDX)-r2) > Math.Abs(newVDX*ddt))
                    {
                        continue;
                    }
                    else if ((Math.Abs(newDY)-r2) > Math.Abs(newVDY*ddt))
                    {
                        continue;
                    }

                    double ipro = newDX * newVDX + newDY * newVDY;
                    // A non-negative dot product of relative position and velocity means the disks
                    // are not approaching.
                    if (ipro >= 0) continue;
                    double dist2 = newDX * newDX + newDY * newDY;
                    double Vdist2 = newVDX * newVDX + newVDY * newVDY;
                    // Contact solves |d + v t|^2 = r2^2, that is Vdist2 t^2 + 2 ipro t + (dist2 -
                    // r2^2) = 0. This is its quarter discriminant; a value of zero or less means
                    // the centers never come within r2.
                    double discriminant2 = ipro * ipro - Vdist2 * (dist2 - r2 * r2);
                    if (discriminant2 <= 0)
                    {
                        continue;
                    }
                    else
                    {
                        // This is the earlier root, (-ipro - sqrt) / Vdist2, multiplied through
                        // into a form that avoids subtracting nearly equal numbers.
                        tcoll = (dist2 - r2 * r2) / (-ipro + Math.Sqrt(discriminant2));
                        if (tcoll < 0) MessageBox.Show("Error!  tcoll<0");
                        if (tcoll <= ddt)
                        {
                            tcand[numCand] = tcoll;
                            iP[numCand] = j;
                            iWall[numCand] = j2;
                            numCand++;
                        }
                    }
                }
            }

            if (numCand == 0)
            {
                for (int j = 0; j < numP; j++)
                {
                    x[j] = x[j] + vx[j] * ddt;
                    y[j] = y[j] + vy[j] * ddt;
                }
            }
            else
            {
                // Starts above every candidate, since all of them are at most ddt, so the first
                // candidate always becomes the minimum.
                double ddt1 = 2 * ddt;
                for (int i = 0; i < numCand; i++)
                {
                    if (tcand[i] < ddt1)
                    {
                        ddt1 = tcand[i];
                        numCollided = 1;
                        iCollided[0] = i;
                    }
                    else if (tcand[i] == ddt1)//difficult to compare double
                    {
                        // Candidates at exactly the same time are collected so that they are all
                        // handled in this event.
                        iCollided[numCollided] = i;
                        numCollided++;
                    }
                }
                // Every disk is moved to the moment of the earliest contact before any velocity
                // changes.
                for (int j = 0; j < numP; j++)
                {
                    x[j] = x[j] + vx[j] * ddt1;
                    y[j] = y[j] + vy[j] * ddt1;
                }
                // A ball that is the second member (iWall) of a colliding pair is skipped, because
                // its velocity is updated when its partner j is handled. If a ball appears in
                // several tied candidates, only the last one found in iCand is applied.
                for (int j = 0; j < numP; j++)
                {
                    bool iP2CollisionFlag = false;
                    for (int k = 0; k < numCollided; k++)
                    {
                        // Wall codes are negative, so only pair entries can mark j as a second
                        // member here.
                        if (iWall[iCollided[k]] != j) continue;
                        iP2CollisionFlag = true;
                    }
                    if (iP2CollisionFlag) continue;
                    bool iP1CollisionFlag = false;

                    for (int k = 0; k < numCollided; k++)
                    {
                        if (iP[iCollided[k]] != j) continue;
                        iP1CollisionFlag = true;
                        iCand = iCollided[k];
                    }
                    if (!iP1CollisionFlag) continue;
                    int iWallx = iWall[iCand];
                    if (iWallx == -1)
                    {
                        vx[j] = -vx[j];
                    }
                    else if (iWallx == -2)
                    {
                        vy[j] = -vy[j];
                    }
                    else
                    {
                        if(j!=iP[iCand]) MessageBox.Show("Error");
                        double deltaX = x[iWallx] - x[j];
                        double deltaY = y[iWallx] - y[j];
                        double deltaR = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                        // If rounding left the disks overlapping, each is pushed away along the
                        // line of centers. Dividing by 1.999 rather than 2 leaves them slightly
                        // more than r2 apart.
                        if(deltaR<r2)
                        {
                            double a = (r2 - deltaR) / 1.999;
                            x[j] = x[j] - a * deltaX / deltaR;
                            y[j] = y[j] - a * deltaY / deltaR;
                            x[iWallx] = x[iWallx] + a * deltaX / deltaR;
                            y[iWallx] = y[iWallx] + a * deltaY / deltaR;
                        }
                        deltaX /= deltaR;
                        deltaY /= deltaR;
                        // Equal-mass elastic collision: the disks swap their velocity components
                        // along the unit line of centers. Head-on with v1 = (10,0), v2 = (-10,0)
                        // and n = (1,0) gives dv = -20, so v1 becomes -10 and v2 becomes 10.
                        double dv = (vx[iWallx] - vx[j]) * deltaX + (vy[iWallx] - vy[j])*deltaY;
                        vx[j] = vx[j] + dv * deltaX;
                        vy[j] = vy[j] + dv * deltaY;
                        vx[iWallx] = vx[iWallx] - dv * deltaX;
                        vy[iWallx] = vy[iWallx] - dv * deltaY;
                    }
                }
                // The rest of the interval is simulated with the new velocities, which may find
                // further contacts.
                if (ddt > ddt1) CalcNext(numP, ddt - ddt1);
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Phases 0 and 1 integrate dt = 0.5 time units per tick, and phase 2 advances its
            // clock by 0.5 rad.
            if (iPhase < 2) CalcNext(iNumP[iPhase], dt);
            else t = t + dt;
            SetGeometry();
        }

        private void radioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while radioButton3 is still null, which happens if this handler runs before
            // that field is assigned.
            if (this.radioButton3 == null) return;
            this.dispatcherTimer.Stop();
            if (this.radioButton1.IsChecked == true) iPhase = 0;
            if (this.radioButton2.IsChecked == true) iPhase = 1;
            if (this.radioButton3.IsChecked == true) iPhase = 2;
            Init();
        }

        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Truncates the slider value to a whole number and writes it back, so the slider snaps
            // to integer steps before the scene is rebuilt.
            temp = (int)this.slider1.Value;
            this.slider1.Value = temp;
            Init();
        }

        private void canvas1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each click on the canvas starts or pauses the animation.
            dispatcherTimer.IsEnabled = !dispatcherTimer.IsEnabled;
        }

    }
}

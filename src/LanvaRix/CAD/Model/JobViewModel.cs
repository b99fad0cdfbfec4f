using System.Collections.Generic;
using System.Linq;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// Makes tree nodes of jobs, each under its job's id and parent id.
    /// </summary>
    public static class JobViewModel
    {
        /// <summary>
        /// A flat list, one node a job; no jobs gives an empty list.
        /// </summary>
        public static List<NestViewModel> ConvertFromJobs(List<Job> jobs)
        {
            return jobs == null ? new List<NestViewModel>() : jobs.Select(ConvertFromJob).ToList();
        }

        public static NestViewModel ConvertFromJob(Job job)
        {
            return new NestViewModel(job.ID, job.Name, job, job.ParentID);
        }
    }
}

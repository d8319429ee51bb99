/*
 * Contract for test results listed by assessment id, with single lookup, creation, and an update
 * or delete that reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface ITestResultService
    {
        Task<List<TestResult>> GetByAssessmentIdAsync(Guid assessmentId);
        Task<TestResult?> GetByIdAsync(Guid id);
        Task<TestResult> CreateAsync(TestResult testResult);
        Task<bool> UpdateAsync(TestResult testResult);
        Task<bool> DeleteAsync(Guid id);
    }
}
